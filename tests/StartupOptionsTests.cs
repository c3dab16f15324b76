/*
 * Command-line parsing: paths versus options, each value option, refused input, and which
 * options count as overrides of the saved settings.
 */
using System;
using Xunit;

namespace DecoyBell.Tests
{
    /// <summary>
    /// Checks how StartupOptions.Parse splits arguments into paths and options, which inputs it
    /// refuses, and which parsed options count as overrides of saved settings.
    /// </summary>
    public class StartupOptionsTests
    {
        [Fact]
        public void Parse_SeparatesPathsFromOptionsAndReadsEachValue()
        {
            // Any token without a leading "--" is taken as a path wherever it appears, so "b.txt"
            // after the flags is still collected.
            StartupOptions options = StartupOptions.Parse(new[]
            {
                "a.txt", "--mode", "session", "--scope", "ALL", "--allow", "x.exe; y.exe,", "--allow", "z.exe",
                "--arm", "--no-arm", "--minimized", "--startup", "b.txt"
            });

            // Paths keep their command-line order.
            Assert.Equal(new[] { "a.txt", "b.txt" }, options.Paths);
            Assert.True(options.HasCliPaths);
            // "session" maps to WfpSessionBlock; "ALL" on the next check shows that values match
            // regardless of case.
            Assert.Equal(MonitorMode.WfpSessionBlock, options.ModeOverride);
            Assert.Equal(TriggerScope.AllAccess, options.ScopeOverride);
            // Repeated --allow values accumulate; each value is split on semicolons and commas,
            // trimmed, and emptied of blanks, so "x.exe; y.exe," yields two names.
            Assert.Equal(new[] { "x.exe", "y.exe", "z.exe" }, options.Allowlist);
            // --arm and --no-arm are both kept as set, since parsing accepts contradictory flags.
            Assert.True(options.AutoArm && options.NoAutoArm && options.StartMinimizedOverride);
            // RestoreNetwork stays false unless --restore is given.
            Assert.False(options.RestoreNetwork);
            Assert.Equal(MonitorMode.WfpPersistentBlock, StartupOptions.Parse(new[] { "--mode", "persistent" }).ModeOverride);
            Assert.Equal(MonitorMode.AlertOnly, StartupOptions.Parse(new[] { "--mode", "alert" }).ModeOverride);
            Assert.Equal(TriggerScope.ContentAndModify, StartupOptions.Parse(new[] { "--scope", "content" }).ScopeOverride);
        }

        /// <summary>
        /// Each case must throw ArgumentException: an unknown option, --mode with no following
        /// value, and unrecognised mode or scope values.
        /// </summary>
        [Theory]
        [InlineData("--bogus")]
        [InlineData("--mode")]
        [InlineData("--mode", "fast")]
        [InlineData("--scope", "metadata")]
        public void Parse_RefusesUnknownOptionsAndMissingOrBadValues(params string[] args)
        {
            Assert.Throws<ArgumentException>(() => StartupOptions.Parse(args));
        }

        [Fact]
        public void HasCliOverrides_CountsOnlyValuesTheFormWouldSave()
        {
            // These three are plain flags, so none of them counts as an override.
            StartupOptions flags = StartupOptions.Parse(new[] { "--arm", "--minimized", "--restore" });
            Assert.False(flags.HasCliOverrides);
            Assert.True(flags.RestoreNetwork);
            // A default-constructed instance has no overrides.
            Assert.False(new StartupOptions().HasCliOverrides);

            // An empty --allow still overrides, so it can clear a saved allowlist.
            StartupOptions emptyAllow = StartupOptions.Parse(new[] { "--allow", "" });
            // HasCliAllowlist separates an --allow that was given but empty from no --allow at
            // all.
            Assert.True(emptyAllow.HasCliAllowlist);
            Assert.Empty(emptyAllow.Allowlist);
            Assert.True(emptyAllow.HasCliOverrides);

            Assert.True(StartupOptions.Parse(new[] { "--scope", "all" }).HasCliOverrides);
            Assert.True(StartupOptions.Parse(new[] { "--mode", "alert" }).HasCliOverrides);
            // A bare path also counts as an override.
            Assert.True(StartupOptions.Parse(new[] { "file.txt" }).HasCliOverrides);
        }
    }
}
