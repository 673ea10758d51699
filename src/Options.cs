/*
 * Turns the command-line arguments into one Options object. Parse walks the arguments left to
 * right, filling fields, then checks option combinations and fills in default folders. Mode
 * options choose what the tool does, and a later one overrides an earlier one; --fetch-app,
 * --check and --prepare also set Quiet. Any broken rule throws UsageException with a message
 * naming the option.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Octopus.Setup
{
    sealed class Options
    {
        /// <summary>
        /// Left at Mode's default value when no mode option is given.
        /// </summary>
        public Mode Mode;
        public bool Quiet;
        public string Feed;
        public string Home;
        public bool HomeGiven;
        public string DataDir;
        public bool SkipApp;
        public bool NoLaunch;
        public bool NoRegister;
        public bool AllowHttp;
        public bool AfterSelfUpdate;
        public bool Json;
        public int WaitFor;
        /// <summary>
        /// Kept when --wait-seconds is absent; Number never stores 0 or a negative value.
        /// </summary>
        public int WaitSeconds = 60;
        public bool Relaunch;
        public bool Background;
        /// <summary>
        /// Null when --metered is absent, so "not given" stays apart from "no".
        /// </summary>
        public bool? Metered;
        public string AppExe;
        /// <summary>
        /// Arguments not starting with "--", in their order, including single-dash words.
        /// </summary>
        public List<string> Rest = new List<string>();

        /// <summary>
        /// True only for --update with --wait-for.
        /// </summary>
        public bool Applying { get { return Mode == Mode.Update && WaitFor > 0; } }

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (var i = 0; i < args.Length; i++)
            {
                // Value advances the loop index itself, so the for loop skips the consumed value
                // and never reads it as an option. Value throws when nothing follows the option.
                string Value()
                {
                    if (i + 1 >= args.Length) throw new UsageException(args[i] + " needs a value");
                    return args[++i];
                }
                int Number()
                {
                    // The name is read before Value moves i, so "--wait-for 0" throws "--wait-for
                    // needs a number above 0".
                    var name = args[i];
                    int n;
                    if (!int.TryParse(Value(), out n) || n <= 0) throw new UsageException(name + " needs a number above 0");
                    return n;
                }
                switch (args[i])
                {
                    case "--update": o.Mode = Mode.Update; break;
                    case "--uninstall": o.Mode = Mode.Uninstall; break;
                    case "--version": o.Mode = Mode.Version; break;
                    case "--check-signature": o.Mode = Mode.CheckSignature; break;
                    case "--fetch-app": o.Mode = Mode.FetchApp; o.Quiet = true; break;
                    case "--check": o.Mode = Mode.Check; o.Quiet = true; break;
                    case "--prepare": o.Mode = Mode.Prepare; o.Quiet = true; break;
                    case "--json": o.Json = true; break;
                    case "--wait-for": o.WaitFor = Number(); break;
                    case "--relaunch": o.Relaunch = true; break;
                    case "--background": o.Background = true; break;
                    case "--metered": var v = Value(); o.Metered = v == "yes" ? true : v == "no" ? false : throw new UsageException("--metered takes yes or no, not " + v); break;
                    // GetFullPath resolves against the current directory at parse time.
                    case "--app-exe": o.AppExe = Path.GetFullPath(Value()); break;
                    case "--wait-seconds": o.WaitSeconds = Number(); break;
                    case "--quiet": o.Quiet = true; break;
                    case "--feed": o.Feed = Value(); break;
                    // HomeGiven is set only here, so a home taken from the environment variable
                    // leaves it false.
                    case "--home": o.Home = Path.GetFullPath(Value()); o.HomeGiven = true; break;
                    case "--data-dir": o.DataDir = Path.GetFullPath(Value()); break;
                    case "--skip-app":
                    case "--skip-dsh": o.SkipApp = true; break;
                    // The value is consumed and not stored, so it is never taken as a positional
                    // argument.
                    case "--dsh-home": Value(); break;
                    case "--no-launch": o.NoLaunch = true; break;
                    case "--no-register": o.NoRegister = true; break;
                    case "--allow-http": o.AllowHttp = true; break;
                    case "--after-self-update": o.AfterSelfUpdate = true; break;
                    default:
                        // Unknown double-dash options fail; every other argument goes to Rest.
                        if (args[i].StartsWith("--")) throw new UsageException("unknown option " + args[i]);
                        o.Rest.Add(args[i]);
                        break;
                }
            }
            // Checked after the loop, so option order does not matter: "--wait-for 5 --update"
            // passes.
            if (o.WaitFor > 0 && o.Mode != Mode.Update) throw new UsageException("--wait-for goes with --update");
            if (o.AppExe != null && !o.SkipApp) throw new UsageException("--app-exe goes with --skip-app");
            o.DataDir = o.DataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Octopus");
            // An empty OCTOPUS_HOME counts as unset; a non-empty one is made absolute.
            o.Home = o.Home ?? (Environment.GetEnvironmentVariable("OCTOPUS_HOME") is string h && h.Length > 0
                ? Path.GetFullPath(h)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".octopus"));
            return o;
        }
    }
}
