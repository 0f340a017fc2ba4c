/*
 * Tests the static HardCore Debug logger with xUnit. Each test instance hooks list-backed handlers
 * onto the log, warning and error streams in its constructor. A test then registers channels, sets
 * filters, levels or prefixes, and compares the captured lines. xUnit disposes each instance after
 * its test, which unhooks the handlers and resets the level and prefix. Expected log lines are the
 * prefix, a space, the active channel names upper-cased and joined by '+', then ' :: ' and the
 * message.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace HardCore.Tests
{
    /// <summary>
    /// The test expects AddChannelEnum to turn these member names into channels, which are printed
    /// upper-cased, for example ENUMB.
    /// </summary>
    [Flags]
    public enum EnumChannels
    {
        EnumA = 1,
        EnumB = 2
    }

    /// <summary>
    /// This enum lacks [Flags], so AddChannelEnum is expected to reject it.
    /// </summary>
    public enum PlainEnum
    {
        PlainA
    }

    /// <summary>
    /// Debug is static, so every test uses its own channel names, and the streams, level and prefix
    /// set here are undone in Dispose.
    /// </summary>
    public class DebugTests : IDisposable
    {
        private readonly List<string> mLog = new List<string>();
        private readonly List<string> mWarnings = new List<string>();
        private readonly List<string> mErrors = new List<string>();

        public DebugTests()
        {
            // Each method group conversion makes a new delegate, but Dispose can still remove it,
            // because delegates for the same method and target compare equal.
            Debug.AddLogStream(mLog.Add);
            Debug.AddWarningStream(mWarnings.Add);
            Debug.AddErrorStream(mErrors.Add);
        }

        public void Dispose()
        {
            Debug.RemoveLogStream(mLog.Add);
            Debug.RemoveWarningStream(mWarnings.Add);
            Debug.RemoveErrorStream(mErrors.Add);
            Debug.SetLevel(Debug.Level.Default);
            // An empty prefix is why the expected lines in other tests begin with a single space.
            Debug.SetLogPrefixDelegate(() => string.Empty);
        }

        [Fact]
        public void AddChannels_RegistersInactiveChannelsIgnoringCaseAndKeepsExistingState()
        {
            Debug.AddChannels("AddA | AddB");
            // The object-array overload adds channels the same way as the string form.
            Debug.AddChannels(new object[] { "AddC" });
            // Nothing is logged here, because new channels start inactive.
            Debug.Log("AddA|AddB|AddC", "inactive");

            Debug.ActivateFilter("adda");
            // Re-adding ADDA in another case leaves it active. The comma form is accepted without
            // a warning, because mWarnings stays empty.
            Debug.AddChannels("ADDA,AddB");
            Debug.Log("AddA|AddB|AddC", "active");

            // Only AddA passed the filter, and its name is printed upper-cased.
            Assert.Equal(new[] { " ADDA :: active" }, mLog);
            Assert.Empty(mWarnings);
        }

        [Fact]
        public void AddChannelEnum_RegistersEveryValueOfAFlagsEnum()
        {
            Debug.AddChannelEnum(typeof(DebugTests).Assembly, typeof(EnumChannels).FullName);
            Debug.ActivateFilter(EnumChannels.EnumA | EnumChannels.EnumB);
            Debug.Log(EnumChannels.EnumB, "flag");

            Assert.Equal(new[] { " ENUMB :: flag" }, mLog);
            Assert.Empty(mWarnings);
        }

        [Fact]
        public void AddChannelEnum_RejectsMissingNonEnumAndNonFlagsTypes()
        {
            var assembly = typeof(DebugTests).Assembly;

            // Three rejections are checked: a type that does not exist, a class that is not an
            // enum, and an enum without Flags.
            Assert.Throws<ArgumentException>(() => Debug.AddChannelEnum(assembly, "HardCore.Tests.NoSuchType"));
            Assert.Throws<ArgumentException>(() => Debug.AddChannelEnum(assembly, typeof(DebugTests).FullName));
            Assert.Throws<ArgumentException>(() => Debug.AddChannelEnum(assembly, typeof(PlainEnum).FullName));
        }

        [Fact]
        public void RemoveChannels_MakesLoggingOnThemWarn()
        {
            Debug.AddChannels("RemA|RemB|RemC");
            Debug.ActivateFilter("RemA|RemB|RemC");
            Debug.RemoveChannels("RemA | RemB");
            Debug.RemoveChannels(new object[] { "RemC" });
            // Each removed channel named in the filter yields its own warning, in filter order,
            // and nothing is logged.
            Debug.Log("RemA|RemC", "gone");

            Assert.Empty(mLog);
            Assert.Equal(2, mWarnings.Count);
            Assert.Contains("Invalid channel 'RemA'", mWarnings[0]);
            Assert.Contains("Invalid channel 'RemC'", mWarnings[1]);
        }

        [Fact]
        public void ActivateAndDeactivateFilter_SwitchNamedChannelsOrAll()
        {
            Debug.AddChannels("OnA|OnB|OnC");
            // The unknown 'Nope' yields one warning, but OnA and OnB are still activated.
            Debug.ActivateFilter("OnA | Nope | OnB");
            Debug.Log("OnA|OnB|OnC", "two");
            Debug.DeactivateFilter("OnA");
            Debug.Log("OnA|OnB|OnC", "one");
            // 'all' works in any case and switches every registered channel on or off.
            Debug.ActivateFilter("all");
            Debug.Log("OnA|OnB|OnC", "three");
            Debug.DeactivateFilter("ALL");
            Debug.Log("OnA|OnB|OnC", "none");

            // Trace: OnA and OnB give "two". Dropping OnA leaves "one" on ONB. 'all' adds OnC for
            // "three". Deactivating ALL suppresses "none".
            Assert.Equal(new[] { " ONA+ONB :: two", " ONB :: one", " ONA+ONB+ONC :: three" }, mLog);
            Assert.Single(mWarnings);
            Assert.EndsWith("-> Invalid channel 'Nope' in filter 'OnA | Nope | OnB'", mWarnings[0]);
        }

        [Fact]
        public void SetLevel_ShowsMessagesAtOrBelowTheLevelOnActiveChannelsOnly()
        {
            Debug.AddChannels("LevA|LevB");
            Debug.ActivateFilter("LevA");
            // A message shows when its level is at or below the set level. The default level
            // allows Low and Always but not High.
            Debug.Log("LevA", Debug.Level.High, "high hidden");
            Debug.Log("LevA", Debug.Level.Always, "always");
            Debug.Log("LevA", "low");
            // Even Always is hidden on an inactive channel.
            Debug.Log("LevB", Debug.Level.Always, "inactive");
            // Setting the level to Always hides Low messages.
            Debug.SetLevel(Debug.Level.Always);
            Debug.Log("LevA", "low hidden");
            Debug.Log("LevA", Debug.Level.Always, "always again");
            Debug.SetLevel(Debug.Level.High);
            Debug.Log("LevA", Debug.Level.High, "high");

            Assert.Equal(new[] { " LEVA :: always", " LEVA :: low", " LEVA :: always again", " LEVA :: high" }, mLog);
        }

        [Fact]
        public void OutputStreams_CallAHandlerOncePerLineUntilRemoved()
        {
            var lines = new List<string>();
            Debug.OutputStream handler = lines.Add;
            Debug.AddLogStream(handler);
            // Each handler is added twice, yet the test expects three lines in total, one per call
            // across the three streams.
            Debug.AddLogStream(handler);
            Debug.AddWarningStream(handler);
            Debug.AddWarningStream(handler);
            Debug.AddErrorStream(handler);
            Debug.AddErrorStream(handler);
            // 'All' logs without any channel being registered.
            Debug.Log("All", "log");
            Debug.Warning("warning");
            Debug.Error("error");
            Assert.Equal(3, lines.Count);

            // A single removal per stream is enough to stop further output, because the count
            // stays at 3.
            Debug.RemoveLogStream(handler);
            Debug.RemoveWarningStream(handler);
            Debug.RemoveErrorStream(handler);
            Debug.Log("All", "log");
            Debug.Warning("warning");
            Debug.Error("error");
            Assert.Equal(3, lines.Count);
        }

        [Fact]
        public void SetLogPrefixDelegate_LeadsEveryLine()
        {
            Debug.SetLogPrefixDelegate(() => "[P]");
            Debug.Log("All", "log");
            Debug.Warning("warning");
            Debug.Error("error");

            Assert.StartsWith("[P] ALL :: log", Assert.Single(mLog));
            // Warnings and errors have no channel part, so ' :: ' follows the prefix directly.
            Assert.StartsWith("[P] :: ", Assert.Single(mWarnings));
            Assert.StartsWith("[P] :: ", Assert.Single(mErrors));
        }

        [Fact]
        public void Log_WritesActiveChannelsAndMessageForEveryOverload()
        {
            Debug.AddChannels("LogA|LogB");
            Debug.ActivateFilter("LogA|LogB");
            // Spaces around the '|' separator are allowed.
            Debug.Log("LogA | LogB", "string");
            Debug.Log("LogA", () => "delegate");
            Debug.Log("LogB", Debug.Level.Low, "level string");
            Debug.Log("LogB", Debug.Level.Low, () => "level delegate");

            Assert.Equal(new[] { " LOGA+LOGB :: string", " LOGA :: delegate", " LOGB :: level string", " LOGB :: level delegate" }, mLog);
        }

        [Fact]
        public void Log_AllAlwaysPrintsFilteredOutSkipsTheDelegateAndUnknownWarns()
        {
            Debug.AddChannels("LogC");
            bool called = false;
            // The channel is inactive, so the message delegate must never be invoked.
            Debug.Log("LogC", () => { called = true; return "hidden"; });
            // 'all' prints even at High while the level is still Default.
            Debug.Log("all", Debug.Level.High, "everyone");
            Debug.Log("LogUnknown", "lost");

            Assert.False(called);
            Assert.Equal(new[] { " ALL :: everyone" }, mLog);
            // The unknown-channel warning names the channel and the filter, then gives the lost
            // message after a newline.
            Assert.EndsWith("-> Invalid channel 'LogUnknown' in filter 'LogUnknown'\nlost", Assert.Single(mWarnings));
        }

        [Fact]
        public void Warning_NamesTheCallerOnTheWarningStream()
        {
            Debug.Warning("text");
            Debug.Warning(() => "delegate");

            Assert.Equal(2, mWarnings.Count);
            // The regex expects the caller's class and method and a positive line number in
            // parentheses, followed by ' -> ' and the text.
            Assert.Matches(@"^ :: DebugTests\.Warning_NamesTheCallerOnTheWarningStream\([1-9]\d*\) -> text$", mWarnings[0]);
            Assert.EndsWith("-> delegate", mWarnings[1]);
            Assert.Empty(mErrors);
        }

        [Fact]
        public void Error_NamesTheCallerOnTheErrorStream()
        {
            Debug.Error("text");
            Debug.Error(() => "delegate");

            Assert.Equal(2, mErrors.Count);
            Assert.Matches(@"^ :: DebugTests\.Error_NamesTheCallerOnTheErrorStream\([1-9]\d*\) -> text$", mErrors[0]);
            Assert.EndsWith("-> delegate", mErrors[1]);
            Assert.Empty(mWarnings);
        }

        [Fact]
        public void Assert_SendsOnlyAFalseValueToTheErrorStream()
        {
            // A true condition produces nothing, so only the two false asserts reach mErrors.
            Debug.Assert(true, "holds");
            Debug.Assert(false, "fails");
            Debug.Assert(false, () => "fails lazily");

            Assert.Equal(2, mErrors.Count);
            Assert.Matches(@"^ :: DebugTests\.Assert_SendsOnlyAFalseValueToTheErrorStream\([1-9]\d*\) -> fails$", mErrors[0]);
            Assert.EndsWith("-> fails lazily", mErrors[1]);
        }
    }
}
