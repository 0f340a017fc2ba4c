/*
 * Keeps a case-insensitive table of named channels, each on or off, and sends text to three
 * multicast output delegates: one for log, one for warning and one for error messages. Channels
 * are registered first, either by name or from every value of a Flags enum, and then switched on
 * with ActivateFilter. A Log call reaches the log stream when at least one of its channels is on
 * and its level is within the current level, or when its filter is "All". A filter is any object
 * whose ToString, stripped of spaces and with commas turned into '|', lists channel names.
 * Warnings and errors skip filtering and name the first calling method outside this class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace HardCore
{
    /// <summary>
    /// Filterable static log class
    /// </summary>
    public static class Debug
    {
        /// <summary>
        /// Higher values are more verbose: a message passes when its level is at most the level set
        /// with SetLevel, so with the default Low, Always and Low messages pass and High ones are
        /// dropped.
        /// </summary>
        public enum Level
        {
            Always  = 0,
            Low     = 1,
            High    = 2,

            Default = Low
        }

        public delegate string LogPrefix();
        public delegate void OutputStream(string str);
        public delegate string StringDelegate();
        
        private const char FilterSeparator = '|';
        private const char ChannelDelimiter = '+';
        public const string AllChannels = "All";

        /// <summary>
        /// Maps each channel name to whether it is active; names compare without regard to case, so
        /// "net" and "NET" are one channel.
        /// </summary>
        private static Dictionary<string, bool> sChannels = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each stream starts with an empty delegate, so invoking it never meets null and the
        /// invocation list checked by the Add methods always has an entry.
        /// </summary>
        private static OutputStream sLogStream = delegate(string str) {}; // Default to empty lambda
        private static OutputStream sWarningStream = delegate (string str) { }; // Default to empty lambda
        private static OutputStream sErrorStream = delegate (string str) { }; // Default to empty lambda

        private static Level sLogLevel = Level.Default;

        private static LogPrefix sLogPrefix = delegate () { return string.Empty; }; // Default to empty lambda

        public static void AddChannels(object filter)
        {
            // Because getFilterStr runs before the split on '|', "A, B", "A|B" and "A | B" all
            // register A and B.
            AddChannels(getFilterStr(filter).Split(FilterSeparator));
        }

        public static void AddChannels(IEnumerable<object> channels)
        {
            foreach(object channel in channels)
            {
                string channelStr = channel.ToString();
                // An existing channel keeps its active state, so registering it again does not
                // switch it off.
                if(!sChannels.ContainsKey(channelStr))
                {
                    sChannels[channelStr] = false;
                }
            }
        }

        /// <summary>
        /// Adds a filter channel for every value in enumType
        /// </summary>
        public static void AddChannelEnum(Assembly assembly, string typeName)
        {
            Type enumType = assembly.GetType(typeName);

            if(enumType == null)
            {
                throw new ArgumentException("Type " + typeName + " not found in assembly " + assembly.FullName + "!");
            }

            if(!enumType.IsEnum)
            {
                throw new ArgumentException("Type " + enumType.Name + " is not an Enum!");
            }

            object[] attr = enumType.GetCustomAttributes(typeof(FlagsAttribute), false);

            if(attr.Length < 1)
            {
                throw new ArgumentException("Enumerated type " + enumType.Name + " does not have System.FlagsAttribute set!");
            }

            Array enumValues = Enum.GetValues(enumType);

            // The ToString of each enum value becomes a channel name.
            AddChannels(enumValues.Cast<object>());
        }

        public static void RemoveChannels(object filter)
        {
            RemoveChannels(getFilterStr(filter).Split(FilterSeparator));
        }

        public static void RemoveChannels(IEnumerable<object> channels)
        {
            foreach(object channel in channels)
            {
                string channelStr = channel.ToString();
                // Removing a name that was never added is ignored by Dictionary.Remove.
                sChannels.Remove(channelStr);
            }
        }

        public static void SetLevel(Level level)
        {
            sLogLevel = level;
        }
        
        /// <summary>
        /// Activate any filter, need to call this for any level below Level.Always, otherwise no log
        /// Channel can be formated like 'Ch1 | Ch2|Ch3 ', '|' is an allowed parameter here
        /// "All" activates all channels that have been fed into the system, and is not case sensitive...because that makes sense
        /// </summary>
        public static void ActivateFilter(object filter)
        {
            string[] channels = getFilterStr(filter).Split(FilterSeparator);

            foreach(string channel in channels)
            {
                // The exact-name test comes first, so if a channel named "All" has been
                // registered, "All" switches on only that channel.
                if(sChannels.ContainsKey(channel))
                {
                    sChannels[channel] = true;
                }
                else if(channel.Equals(AllChannels, StringComparison.OrdinalIgnoreCase))
                {
                    // The keys are copied first so the dictionary is not changed while its key
                    // collection is being enumerated.
                    List<string> keys = new List<string>();

                    foreach(string key in sChannels.Keys)
                    {
                        keys.Add(key);
                    }

                    foreach(string key in keys)
                    {
                        sChannels[key] = true;
                    }
                }
                else
                {
                    // Unknown names are reported as warnings and otherwise skipped; this includes
                    // the empty piece left by "A||B" or by a trailing '|'.
                    Warning(string.Concat("Invalid channel '", channel, "' in filter '", filter, "'"));
                }
            }
        }

        public static void DeactivateFilter(object filter)
        {
            string[] channels = getFilterStr(filter).Split(FilterSeparator);

            foreach(string channel in channels)
            {
                if(sChannels.ContainsKey(channel))
                {
                    sChannels[channel] = false;
                }
                else if(channel.Equals(AllChannels, StringComparison.OrdinalIgnoreCase))
                {
                    foreach(string key in new List<string>(sChannels.Keys))
                    {
                        sChannels[key] = false;
                    }
                }
                else
                {
                    Warning(string.Concat("Invalid channel '", channel, "' in filter '", filter, "'"));
                }
            }
        }

        public static void AddLogStream(OutputStream logStream)
        {
            // Delegates compare equal when they share target and method, so the same handler added
            // twice is written to only once.
            if (Array.Find(sLogStream.GetInvocationList(), del => del.Equals(logStream)) == null)
            {
                sLogStream += logStream;
            }
        }

        public static void RemoveLogStream(OutputStream logStream)
        {
            sLogStream -= logStream;
        }

        public static void AddWarningStream(OutputStream warningStream)
        {
            if (Array.Find(sWarningStream.GetInvocationList(), del => del.Equals(warningStream)) == null)
            {
                sWarningStream += warningStream;
            }
        }

        public static void RemoveWarningStream(OutputStream warningStream)
        {
            sWarningStream -= warningStream;
        }

        public static void AddErrorStream(OutputStream errorStream)
        {
            if (Array.Find(sErrorStream.GetInvocationList(), del => del.Equals(errorStream)) == null)
            {
                sErrorStream += errorStream;
            }
        }

        public static void RemoveErrorStream(OutputStream errorStream)
        {
            sErrorStream -= errorStream;
        }

        public static void SetLogPrefixDelegate(LogPrefix logPrefix)
        {
            sLogPrefix = logPrefix;
        }

        public static void Log(object filter, string str)
        {
            // Wrapping the string in a lambda lets every overload end in the delegate version.
            Log(filter, () => str);
        }

        public static void Log(object filter, StringDelegate str)
        {
            // Messages given without a level are logged at Low.
            Log(filter, Level.Low, str);
        }
        
        public static void Log(object filter, Level level, string str)
        {
            Log(filter, level, () => str);
        }

        public static void Log(object filter, Level level, StringDelegate str)
        {
            string filterStr = getFilterStr(filter);
            string toShow = string.Empty;

            // A filter of "All" bypasses both the channel states and the level check, and is
            // always written with the label "ALL".
            if (filterStr.Equals(AllChannels, StringComparison.OrdinalIgnoreCase))
            {
                toShow = filterStr.ToUpper();
            }
            else
            {
                string[] channels = filterStr.Split(FilterSeparator);

                foreach (string channel in channels)
                {
                    if (sChannels.ContainsKey(channel))
                    {
                        // Each active channel within the level is appended in uppercase with '+'.
                        // With Net and Ui active and the level Low, filter "Net|Ui" builds
                        // "NET+UI+", which is trimmed to "NET+UI".
                        if (sChannels[channel] && level <= sLogLevel)
                            toShow += channel.ToUpper() + ChannelDelimiter;
                    }
                    else
                    {
                        // The message delegate is evaluated to include its text in the warning, so
                        // it can run a second time if another channel also logs.
                        Warning(string.Concat("Invalid channel '", channel, "' in filter '", filter, "'\n", str()));
                    }

                }

                toShow = toShow.TrimEnd(ChannelDelimiter);
            }

            // When no active channel is within the level, nothing reaches the log stream, and
            // unless a warning fired, the message delegate is never called.
            if (toShow.Length > 0)
                sLogStream(string.Format("{0} {1} :: {2}", sLogPrefix(), toShow, str()));
        }

        public static void Warning(string str)
        {
            Warning(() => str);
        }

        public static void Warning(StringDelegate str)
        {
            // Output looks like "prefix :: Caller.Method(42) -> text"; warnings ignore channels
            // and level.
            sWarningStream(string.Format("{0} :: {1} -> {2}", sLogPrefix(), 
                                                                getExternalCallingMethod(), 
                                                                str()));
        }
        
        public static void Error(string str)
        {
            Error(() => str);
        }

        public static void Error(StringDelegate str)
        {
            // Errors take the same form as warnings and are also written regardless of channels or
            // level.
            sErrorStream(string.Format("{0} :: {1} -> {2}", sLogPrefix(), 
                                                                    getExternalCallingMethod(), 
                                                                    str()));
        }

        public static void Assert(bool value, string str)
        {
            Assert(value, () => str);
        }

        public static void Assert(bool value, StringDelegate str)
        {
            if (!value)
            {
                // A false value only writes to the error stream; execution continues afterwards.
                Error(str);
            }
        }

        private static string getFilterStr(object filter)
        {
            // A null filter fails at ToString. For example, "Ch1 | Ch2, Ch3" becomes
            // "Ch1|Ch2|Ch3".
            return filter.ToString().Replace(" ", null).Replace(',', FilterSeparator);
        }


        private static string getExternalCallingMethod()
        {
            int index = 1; // Offset since our current method is in the stack and we don't need to know it

            StackTrace trace = new StackTrace(true);
            // Frame 0 is this method, so its declaring type identifies this class. The walk then
            // skips every frame from this class, including the Warning and Error overloads that
            // led here.
            Type thisType = trace.GetFrame(0).GetMethod().DeclaringType;

            // Loop until the calling method is from a different type than this one
            while (index < trace.FrameCount)
            {
                StackFrame frame = trace.GetFrame(index);
                MethodBase method = frame.GetMethod();

                if(!method.DeclaringType.Equals(thisType))
                {
                    // The line number comes from the file information captured by StackTrace(true)
                    // and is 0 when none is available.
                    return string.Format("{0}.{1}({2})", method.DeclaringType.Name, method.Name, frame.GetFileLineNumber());
                }

                ++index;
            }

            // Reached only when every frame on the stack belongs to this class.
            return "NoExternalCallingMethod";
        }
    }
}
