/*
 * Parses the command line into the start-up choices that Program and MainForm read. Arguments
 * that start with "--" are options, and every other argument is a file to monitor. Value options
 * take the next argument. An unknown option or a missing or bad value throws ArgumentException,
 * whose message Program shows together with Usage. A new StartupOptions holds the defaults: no
 * paths, no overrides and no flags.
 */
using System;
using System.Collections.Generic;

namespace DecoyBell
{
    internal sealed class StartupOptions
    {
        /// <summary>
        /// Shown with a parse error, so the user sees every accepted option at once.
        /// </summary>
        internal const string Usage =
            "Usage: DecoyBell.exe [options] [file ...]\r\n" +
            "  --mode persistent|session|alert  response mode for this run\r\n" +
            "  --scope content|all              trigger scope for this run\r\n" +
            "  --allow LIST                     allowlisted processes, separated by ';' or ','\r\n" +
            "  --arm                            arm monitoring at start\r\n" +
            "  --no-arm                         never arm at start, even when the settings say so\r\n" +
            "  --minimized                      start hidden in the tray\r\n" +
            "  --restore                        lift the network block and exit\r\n" +
            "  --startup                        passed by the sign-in task";

        public List<string> Paths { get; private set; }
        public MonitorMode? ModeOverride { get; private set; }
        public TriggerScope? ScopeOverride { get; private set; }
        public List<string> Allowlist { get; private set; }
        /// <summary>
        /// True once --allow was given, even with an empty list, so the command line can clear a
        /// saved allowlist.
        /// </summary>
        public bool HasCliAllowlist { get; private set; }
        public bool AutoArm { get; private set; }
        public bool NoAutoArm { get; private set; }
        public bool StartMinimizedOverride { get; private set; }
        public bool RestoreNetwork { get; private set; }

        public bool HasCliPaths
        {
            get { return Paths.Count > 0; }
        }

        /// <summary>
        /// True when the command line gave any value that the form would otherwise save: paths,
        /// mode, scope or allowlist. The flags are not saved, so they do not count.
        /// </summary>
        public bool HasCliOverrides
        {
            get { return HasCliPaths || ModeOverride.HasValue || ScopeOverride.HasValue || HasCliAllowlist; }
        }

        public StartupOptions()
        {
            Paths = new List<string>();
            Allowlist = new List<string>();
        }

        public static StartupOptions Parse(string[] args)
        {
            StartupOptions options = new StartupOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (!arg.StartsWith("--", StringComparison.Ordinal))
                {
                    options.Paths.Add(arg);
                    continue;
                }

                switch (arg.ToLowerInvariant())
                {
                    case "--restore":
                        options.RestoreNetwork = true;
                        break;
                    case StartupTaskManager.StartupArgument:
                        // The sign-in task passes this; the saved settings already say what to do.
                        break;
                    case "--mode":
                        options.ModeOverride = ParseMode(NextValue(args, ref i));
                        break;
                    case "--scope":
                        options.ScopeOverride = ParseScope(NextValue(args, ref i));
                        break;
                    case "--allow":
                        // Repeated --allow options add up.
                        options.Allowlist.AddRange(MainForm.ParseAllowlist(NextValue(args, ref i)));
                        options.HasCliAllowlist = true;
                        break;
                    case "--arm":
                        options.AutoArm = true;
                        break;
                    case "--no-arm":
                        options.NoAutoArm = true;
                        break;
                    case "--minimized":
                        options.StartMinimizedOverride = true;
                        break;
                    default:
                        throw new ArgumentException("Unknown option: " + arg);
                }
            }
            return options;
        }

        /// <summary>
        /// Takes the argument after the option at index i and moves i past it.
        /// </summary>
        private static string NextValue(string[] args, ref int i)
        {
            if (i + 1 >= args.Length)
            {
                throw new ArgumentException("Option " + args[i] + " needs a value.");
            }
            i++;
            return args[i];
        }

        private static MonitorMode ParseMode(string value)
        {
            switch (value.ToLowerInvariant())
            {
                case "persistent": return MonitorMode.WfpPersistentBlock;
                case "session": return MonitorMode.WfpSessionBlock;
                case "alert": return MonitorMode.AlertOnly;
            }
            throw new ArgumentException("Invalid --mode value '" + value + "'. Use persistent, session or alert.");
        }

        private static TriggerScope ParseScope(string value)
        {
            switch (value.ToLowerInvariant())
            {
                case "content": return TriggerScope.ContentAndModify;
                case "all": return TriggerScope.AllAccess;
            }
            throw new ArgumentException("Invalid --scope value '" + value + "'. Use content or all.");
        }
    }
}
