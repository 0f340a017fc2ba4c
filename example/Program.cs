/*
 * Connects the HardCore Debug logger to the console, registers channels from a flags enum and from
 * a string, and activates only some of them. It then logs at several levels, and each message text
 * says whether that line is expected to appear.
 */
using System;
using HardCore;

namespace Example
{
    [Flags]
    public enum Channels
    {
        Ai = 1,
        Net = 2
    }

    public static class Program
    {
        public static void Main()
        {
            Debug.AddLogStream(Console.WriteLine);
            Debug.AddWarningStream(str => Console.WriteLine("WARNING " + str));
            Debug.AddErrorStream(str => Console.WriteLine("ERROR " + str));
            // Every output line starts with the current time of day.
            Debug.SetLogPrefixDelegate(() => DateTime.Now.ToString("HH:mm:ss"));

            // The enum must be registered before its values can be used in ActivateFilter or Log.
            Debug.AddChannelEnum(typeof(Channels).Assembly, typeof(Channels).FullName);
            Debug.AddChannels("Physics | Audio");
            // One flags value holding both bits activates both Ai and Net.
            Debug.ActivateFilter(Channels.Ai | Channels.Net);
            Debug.ActivateFilter("Physics");

            Debug.Log(Channels.Ai, "shown: Ai is active and Low is the default level");
            Debug.Log(Channels.Ai, Debug.Level.High, "hidden: High is above the level set");
            Debug.Log("Audio", "hidden: Audio is not active");
            // Raising the level lets High messages through from this point on.
            Debug.SetLevel(Debug.Level.High);
            Debug.Log("Physics | Net", Debug.Level.High, () => "shown on two channels after SetLevel(High)");
            Debug.Log("Render", "a channel that was never registered");

            Debug.Warning("a warning");
            Debug.Error("an error");
            // The condition is false, so this goes to the error stream.
            Debug.Assert(1 + 1 == 3, "a failed assert");
        }
    }
}
