/*
 * Parses the command line and routes each mode. Check and apply go straight to InApp, version and
 * signature checks print a result and exit, and every other mode opens the log under the data
 * directory first. Install and uninstall without --quiet run in the SetupForm window. All
 * remaining modes run under a named mutex held per data directory, so two instances never work on
 * the same directory at once. Exit codes are 0 for success, 1 for failure and 2 when an update is
 * deferred because the app is open.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Octopus.Setup;

internal static class Program
{
    /// <summary>The manifest path the bootstrapper was built for, baked in at build time; empty
    /// for a plain run of this build, which then asks for --feed.</summary>
    public static string BuiltInFeed => Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "OctopusFeed")?.Value ?? "";

    /// <summary>This build's own version, for update policy.</summary>
    public static string OwnVersion { get { var v = Assembly.GetExecutingAssembly().GetName().Version; return v is null ? "0.0.0" : string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build); } }

    /// <summary>How long a second instance waits for the one holding this data directory to
    /// finish before giving up on its scheduled check.</summary>
    public static readonly TimeSpan LockWait = TimeSpan.FromSeconds(5);

    // One Octopus instance per data directory; the mutex is process-acquired, so a crash frees it.
    public static Mutex DataMutex(string dataDir) => new(false, @"Local\OctopusSetup-" + Hash.Short(dataDir.ToLowerInvariant()));

    /// <summary>Runs the work with this data directory locked; false if another instance holds it.</summary>
    public static bool Locked(string dataDir, TimeSpan wait, Action work)
    {
        // The mutex is created unowned and disposed on return; WaitOne with TimeSpan.Zero only
        // tests it, while a positive wait blocks up to that long.
        using var mutex = DataMutex(dataDir);
        bool held;
        try { held = mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { held = true; } // its holder died: this instance owns it now
        // No work runs unless the lock is held; the caller decides what a busy directory means.
        if (!held) return false;
        // ReleaseMutex in finally frees the lock even when the work throws, and the exception
        // still reaches the caller.
        try { work(); }
        finally { mutex.ReleaseMutex(); }
        return true;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Adds TLS 1.2 to the protocols the framework already enables, so HTTPS feed downloads can
        // negotiate it.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Options options;
        try { options = Options.Parse(args); }
        catch (UsageException e)
        {
            // Options failed to parse, so each flag is looked up in the raw arguments instead.
            if (args.Contains("--relaunch")) InApp.ReopenAfterUsageError(args);
            Lines.Enabled = args.Contains("--json");
            Lines.Write(Lines.Event("error", ("message", e.Message)));
            return Fail("OctopusSetup: " + e.Message, quiet: args.Contains("--quiet") || args.Contains("--json"));
        }
        Lines.Enabled = options.Json;
        // Check and apply are handed to InApp before this method creates the data directory or
        // opens the log.
        if (options.Mode == Mode.Check) return InApp.Check(options);
        if (options.Applying) return InApp.Apply(options);
        if (options.Mode == Mode.Version) { Console.Out.WriteLine(OwnVersion); return 0; }
        if (options.Mode == Mode.CheckSignature)
        {
            // Needs exactly two positional arguments, a file and the expected signer; prints valid
            // or the failure message and exits 0 or 1.
            if (options.Rest.Count != 2) return Fail("--check-signature FILE SIGNER", true);
            try
            {
                App.VerifySignature(options.Rest[0], options.Rest[1]);
                Console.Out.WriteLine("valid");
                return 0;
            }
            catch (Exception e) { Console.Out.WriteLine(e.Message); return 1; }
        }

        Directory.CreateDirectory(options.DataDir);
        Log.Open(Path.Combine(options.DataDir, "logs", "setup.log"));
        if (options.Json) Log.Echo = false; // the line protocol owns stdout under --json --quiet
        Log.Info($"OctopusSetup {OwnVersion} {options.Mode}{(options.Quiet ? " quiet" : "")}: {string.Join(" ", args)}");
        // Only a non-quiet install or uninstall gets a window; the form does its own work and sets
        // ExitCode, and this path returns without taking the mutex below.
        var interactive = !options.Quiet && options.Mode is Mode.Install or Mode.Uninstall;
        if (interactive)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new SetupForm(options);
            Application.Run(form);
            return form.ExitCode;
        }
        var code = 0;
        // Quiet runs, such as the logon --update that Register sets up, wait up to LockWait (five
        // seconds) for another instance; prepare and non-quiet runs only test the lock and report
        // busy at once.
        var wait = options.Quiet && options.Mode != Mode.Prepare ? LockWait : TimeSpan.Zero;
        // The lambda assigns code inside the lock; if Locked returns false it never ran and code
        // stays 0, which is why the busy branches below return their own values.
        if (Locked(options.DataDir, wait, () =>
            code = options.Mode == Mode.Prepare ? InApp.Prepare(options) : RunQuiet(options)))
            return code;
        Log.Info("another OctopusSetup is running");
        // Prepare reports busy through InApp instead of showing the failure message.
        if (options.Mode == Mode.Prepare) return InApp.Done("busy", UpdateResult.Busy);
        return Fail("Octopus Setup is already running.", quiet: options.Quiet);
    }

    private static int RunQuiet(Options options)
    {
        // Quiet work reports each step to the log only.
        var progress = new Progress(line => Log.Info(line));
        try
        {
            switch (options.Mode)
            {
                case Mode.Install: Setup.Install(options, progress, CancellationToken.None); break;
                case Mode.Uninstall: Setup.Uninstall(options, progress, CancellationToken.None); break;
                case Mode.FetchApp:
                    // This usage error is thrown inside the try, so it is logged and exits 1 like
                    // any other failure.
                    if (options.Rest.Count != 1) throw new UsageException("--fetch-app DIR");
                    Console.Out.WriteLine(Setup.FetchAppOnly(options, Path.GetFullPath(options.Rest[0]), progress));
                    break;
                // Update and every mode not listed land here, returning the UpdateResult value as
                // the exit code.
                default: return (int)Setup.Update(options, progress, CancellationToken.None);
            }
            return 0;
        }
        catch (Exception e)
        {
            Log.Error(e);
            Console.Error.WriteLine(e.Message);
            // A deferred update exits 2, any other failure 1.
            return e is DeferredException ? 2 : 1;
        }
    }

    private static int Fail(string message, bool quiet)
    {
        Console.Error.WriteLine(message);
        // Quiet suppresses the dialog; the message always goes to stderr and the result is always
        // 1.
        if (!quiet) MessageBox.Show(message, "Octopus Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return 1;
    }
}
