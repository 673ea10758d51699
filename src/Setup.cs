/*
 * Does the work behind install, update, self-update and uninstall. Each run loads state.json and
 * the channel from the feed, then goes through a fixed order: make sure the app is at the
 * channel's version, move the layer out of a recorded former host home, download and open the
 * layer, apply it to the home and save state, and register the logon update and the Settings
 * entry. Any write that would touch a running app is refused first, with a UserActionException
 * when interactive or a DeferredException that leaves the work for a later quiet run. Uninstall
 * reverses these steps and schedules deletion of the bootstrapper's own file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace Octopus.Setup;

/// <summary>Install and update proper: Octopus's own app and its settings layer, checked and
/// written whole, or not at all. Decides nothing beyond those two things.</summary>
internal static class Setup
{
    /// <summary>
    /// The Run value starts the installed bootstrapper with --update --quiet at each logon of this
    /// user; its presence is also what Registered tests.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", RunValue = "Octopus Updater";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OctopusDesktop";
    public const string ExeName = "OctopusSetup.exe";

    /// <summary>
    /// Same UTC format as the log stamps, used for every timestamp in state.json.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>Where Octopus's home is: the folder the window edits, so the updater and the app
    /// agree by construction.</summary>
    public static OctopusHome HomeOf(Options options, State? state) =>
        new(options.HomeGiven || state?.Home is null ? options.Home : state.Home);

    /// <summary>The feed: the one this bootstrapper was built for, an explicit --feed, or what is
    /// recorded.</summary>
    public static string FeedOf(Options options, State? state, bool installing = false)
    {
        // A fresh install prefers the BAKED-IN feed: the Start-menu setup is a new user's
        // consent, and its build-time source always wins over a stale installed state.
        var baked = string.IsNullOrEmpty(Program.BuiltInFeed) ? null : Program.BuiltInFeed;
        // The order is an explicit --feed, then the baked feed for an install only, then the
        // recorded feed, then the baked feed again. With baked A, recorded B and no --feed, an
        // install uses A and an update uses B; with no baked feed and nothing recorded, both reach
        // the throw.
        var feed = options.Feed
            ?? (installing ? baked : null)
            ?? state?.Feed
            ?? baked;
        if (string.IsNullOrEmpty(feed)) throw new InvalidOperationException("this OctopusSetup was built without a feed: pass --feed URL");
        return feed;
    }

    // ---------------------------------------------------------------- install

    public static void Install(Options options, Progress progress, CancellationToken cancel)
    {
        // previous is null on a first install; its AllowHttp persists, so once plain http is
        // allowed it stays allowed for later runs.
        var previous = State.Load(options.DataDir);
        var allowHttp = options.AllowHttp || previous?.AllowHttp is true;
        progress.Step("Checking the latest Octopus release");
        var channel = Channel.Load(FeedOf(options, previous, installing: true), allowHttp, cancel);
        Log.Info($"feed {channel.Source}: app {channel.App.Version}, layer {channel.Layer.Version} for {channel.Domain}");
        AppInstall? app = null;
        if (!options.SkipApp) app = EnsureApp(channel, options.DataDir, progress, cancel, quiet: false);
        // EnsureApp refuses only when it must install; this check also stops an up-to-date app
        // that is open, because the layer is written next.
        if (!options.SkipApp && App.IsRunning()) throw new UserActionException("Octopus is open. Quit it (also from the tray icon), then press Try again.");
        LeaveFormerHost(previous, options.DataDir, quiet: false); // only with consent, and only once Octopus's own app runs
        var layer = FetchLayer(channel, options.DataDir, progress, cancel);
        progress.Step("Setting up Octopus");
        var applied = new List<string>();
        var home = HomeOf(options, previous);
        // The previously recorded plugins go in with the new layer; notices collected in applied
        // are logged as warnings and do not stop the install.
        Layer.Apply(layer, home, options.DataDir, previous?.Plugins ?? new(), applied);
        foreach (var notice in applied) Log.Warn(notice);
        CheckAppVersion(layer, app);
        // A reinstall keeps the existing record and its InstalledAt; only a first install stamps
        // it.
        var state = previous ?? new State { InstalledAt = Now() };
        state.Feed = channel.Source.AbsoluteUri;
        state.Home = home.Root;
        state.Layer = layer.Version;
        state.Domain = layer.Domain;
        state.Plugins = layer.Plugins.Select(p => p.Package).ToList();
        state.UpdatedAt = state.CheckedAt = Now();
        state.AllowHttp = allowHttp;
        state.SkipApp = options.SkipApp;
        state.Save(options.DataDir);
        // Register copies this exe into the data directory and points the Run and uninstall
        // entries at that copy.
        if (!options.NoRegister) Register(options, app, layer.Version);
        Log.Info("Octopus layer " + layer.Version + " installed in " + home.Root);
        if (!options.NoLaunch && app is not null) App.Launch(app); // open it, or the next --update keeps it current
    }

    /// <summary>The Octopus app at the channel's version or a later one: found, or downloaded and
    /// run. Quiet never runs an installer and never closes a running app.</summary>
    private static AppInstall EnsureApp(Channel channel, string dataDir, Progress progress, CancellationToken cancel, bool quiet)
    {
        progress.Step("Checking the Octopus app");
        var current = App.Find();
        // An equal or newer app is kept as it is: with the channel at 1.4.0, an installed 1.4.0 or
        // 1.5.0 returns here, and only 1.3.9 or a missing app goes on.
        if (current is not null && SemVer.Compare(current.Version, channel.App.Version) >= 0)
        {
            Log.Info("the Octopus app " + current.Version + " is installed at " + current.Location);
            return current;
        }
        RefuseWhileOpen(current, channel.App.Version, quiet); // a running app must not be "updated" into a fresh copy
        progress.Step(current is null ? "Downloading Octopus " + channel.App.Version + " (" + Net.Format(channel.App.Size) + ")"
            : "Downloading Octopus " + channel.App.Version + ", to update " + current.Version);
        // The installer is cached in the staged directory and deleted only after a successful
        // install, since an exception skips the delete.
        var cached = FetchApp(channel, Staged.Dir(dataDir), progress, cancel);
        var app = InstallApp(cached, channel.App.Version, channel.App.Signer, current, progress, quiet);
        try { File.Delete(cached); } catch (IOException) { }
        return app;
    }

    /// <summary>A running Octopus is never bothered: quiet stays deferred, and the installer is
    /// only ever run on a path that said it could wait.</summary>
    private static void RefuseWhileOpen(AppInstall? app, string version, bool quiet)
    {
        // A missing app has nothing to protect, so a first install goes ahead even in quiet mode.
        if (app is null || !App.IsRunning()) return;
        if (quiet) throw new DeferredException("Octopus " + app.Version + " is open; " + version + " waits");
        throw new UserActionException("Octopus is open and needs an update. Quit it (also from the tray icon), then press Try again.");
    }

    /// <summary>Runs the verified installer and proves Octopus ended up where intended.</summary>
    public static AppInstall InstallApp(string file, string version, string? signer, AppInstall? current, Progress progress, bool quiet)
    {
        // Repeated here so a direct caller of InstallApp also refuses while the app is open.
        RefuseWhileOpen(current, version, quiet);
        progress.Step("Installing Octopus " + version);
        try
        {
            // The last argument says whether an app is already present, that is, whether this is
            // an upgrade.
            try { App.RunInstaller(file, signer, current is not null); }
            catch (Exception e) when (current is not null && App.Find() is null)
            {
                // Only an upgrade that failed and took the app with it is retried, as a fresh
                // install; any other failure propagates.
                Log.Warn("the Octopus app is gone after a failed installer run (" + e.Message + "): running it once more");
                App.RunInstaller(file, signer, false);
            }
            // Success is judged by finding the app afterwards at the target version or later, not
            // by the installer run alone.
            var app = App.Find() ?? throw new InvalidOperationException("the Octopus app is not installed after its installer ran");
            if (SemVer.Compare(app.Version, version) < 0)
                throw new InvalidOperationException("the Octopus app is still " + app.Version + " after installing " + version);
            Log.Info("the Octopus app " + app.Version + " installed at " + app.Location);
            return app;
        }
        finally
        {
            // Runs in finally, so the Settings entry is hidden after a failed run too; only file,
            // access and security errors are logged and swallowed.
            try { App.HideFromApps(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                Log.Warn("the app's own entry in Settings > Apps could not be hidden: " + e.Message);
            }
        }
    }

    /// <summary>The installer's exe, downloaded and size- and hash-checked, optionally verified.</summary>
    public static string FetchApp(Channel channel, string dir, Progress progress, CancellationToken cancel)
    {
        // The file name carries the version, so a download of another version never reuses it.
        var file = Path.Combine(dir, "Octopus-" + channel.App.Version + "-win-x64.exe");
        // Net.Download checks the size and SHA-256 given in this entry.
        var entry = new Release { Url = channel.App.Url, Size = channel.App.Size, Sha256 = channel.App.Sha256 };
        Net.Download(channel.App.Url, file, entry, progress, cancel);
        if (channel.App.Signer is null) return file; // hash-checked above
        try { App.VerifySignature(file, channel.App.Signer); }
        catch { File.Delete(file); throw; } // a rejected file is never kept, so it lands afresh or not at all
        return file;
    }

    /// <summary>--fetch-app: the verified Octopus installer for a CI job to bundle.</summary>
    public static string FetchAppOnly(Options options, string dir, Progress progress)
    {
        // The recorded state supplies only the feed and the http permission; nothing is written,
        // and the fetch cannot be cancelled.
        var state = State.Load(options.DataDir);
        var channel = Channel.Load(FeedOf(options, state, installing: false), options.AllowHttp || state?.AllowHttp is true, CancellationToken.None);
        return FetchApp(channel, dir, progress, CancellationToken.None);
    }

    private static void CheckAppVersion(LayerFiles layer, AppInstall? app)
    {
        // Warns only: no app or an empty AppValidated list means there is nothing to compare, and
        // a mismatch never stops the install.
        if (app is not null && layer.AppValidated.Count > 0 && !layer.AppValidated.Contains(app.Version))
            Log.Warn("the Octopus app " + app.Version + " is not one the layer was checked with ("
                + string.Join(", ", layer.AppValidated) + ")");
    }

    /// <summary>Once the owner has consented (schema 2 feed) and Octopus's own app runs: the layer
    /// leaves the other app, whose own updates are then left alone.</summary>
    private static void LeaveFormerHost(State? state, string dataDir, bool quiet)
    {
        if (state?.FormerHome is null) return;
        // The former host must be closed before its home is rewritten; a quiet run defers, an
        // interactive one asks the person.
        if (App.FormerHostIsRunning())
        {
            if (quiet) throw new DeferredException("DeepSeek Harness is open: Octopus moves out of it once it is closed");
            throw new UserActionException("Octopus now has its own app and moves out of DeepSeek Harness, which is open. " +
                "Quit it (also from the tray icon), then press Try again.");
        }
        // The layer is removed with the plugin list that was recorded for that home.
        Layer.Remove(new OctopusHome(state.FormerHome), dataDir, state.Plugins);
        Log.Info("the Octopus layer is out of " + state.FormerHome + "; DeepSeek Harness stays installed, and Octopus no longer uses it");
        // The record is cleared and saved at once, so a later failure in this run never repeats
        // the removal; with Layer now null, Update compares the feed's layer against 0 and fetches
        // it again.
        state.FormerHome = null;
        state.Home = null; // the home follows the Octopus app from now on
        state.Layer = null;
        state.Plugins = new();
        state.Save(dataDir);
    }

    private static LayerFiles FetchLayer(Channel channel, string dataDir, Progress progress, CancellationToken cancel)
    {
        progress.Step("Getting the Octopus settings and plugins");
        // Layer zips are cached per version under layers in the data directory.
        var cached = Path.Combine(dataDir, "layers", "octopus-layer-" + channel.Layer.Version + ".zip");
        Net.Download(channel.Layer.Url, cached, channel.Layer, progress, cancel);
        var layer = OpenLayer(cached, channel.Layer.Version, channel.Domain);
        KeepOnlyLayer(cached); // the retained authorisation copy follows the installed version
        return layer;
    }

    /// <summary>Opens a cached layer the feed still offers (the feed decides which layer is provided)
    /// and checks it is that layer for that domain.</summary>
    public static LayerFiles OpenLayer(string file, string version, string domain)
    {
        var layer = LayerFiles.Open(file);
        // The zip's own version must equal the one the feed names: a feed offering 2.1 with a zip
        // that says 2.0 is rejected.
        if (layer.Version != version) throw new InvalidDataException("the feed offers layer " + version + ", its zip says " + layer.Version);
        if (domain is not null && layer.Domain != domain) throw new InvalidDataException("the feed serves " + domain + ", the layer is for " + layer.Domain);
        return layer;
    }

    public static void KeepOnlyLayer(string file)
    {
        // Every other layer zip in that folder is deleted, matched by exact path; a file that
        // cannot be deleted is left for the next call.
        foreach (var other in Directory.GetFiles(Path.GetDirectoryName(file)!, "octopus-layer-*.zip").Where(f => f != file))
            try { File.Delete(other); } catch (IOException) { }
    }

    // ----------------------------------------------------------------- update

    public static UpdateResult Update(Options options, Progress progress, CancellationToken cancel)
    {
        var state = State.Load(options.DataDir);
        if (state is null)
        {
            Log.Info("Octopus is not installed here: nothing to update");
            // An uninstalled directory is not an error.
            return UpdateResult.Done;
        }
        var allowHttp = options.AllowHttp || state.AllowHttp;
        var skipApp = options.SkipApp || state.SkipApp;
        var channel = Channel.Load(FeedOf(options, state, installing: false), allowHttp, cancel);
        // The check time is saved before anything else, so a deferred or failed run still records
        // that the feed was read.
        state.CheckedAt = Now();
        state.Save(options.DataDir);
        // When a newer bootstrapper was put in place and started, this run stops and the new
        // process carries on with the same update.
        if (SelfUpdate(channel, options, progress, cancel)) return UpdateResult.Done;
        AppInstall? app = null;
        if (!skipApp)
        {
            app = App.Find();
            // Only a missing or older app is touched; quiet mode installs a missing one, and an
            // older one that is open defers.
            if (app is null || SemVer.Compare(app.Version, channel.App.Version) < 0) app = EnsureApp(channel, options.DataDir, progress, cancel, quiet: true);
        }
        LeaveFormerHost(state, options.DataDir, quiet: true); // only once Octopus's own app is in place
        var home = HomeOf(options, state);
        LayerFiles? layer;
        // A newer feed layer is fetched; with no recorded layer the comparison uses 0, so any feed
        // version counts as newer.
        if (Versions.Compare(channel.Layer.Version, state.Layer ?? "0") > 0)
        {
            // The newer layer is not even downloaded while the app is open.
            if (!skipApp && App.IsRunning()) throw new DeferredException("Octopus is open: layer " + channel.Layer.Version + " waits until it is closed");
            layer = FetchLayer(channel, options.DataDir, progress, cancel);
        }
        else
        {
            var cached = Path.Combine(options.DataDir, "layers", "octopus-layer-" + state.Layer + ".zip");
            // Without the cached zip there is nothing to compare the home against, so the layer is
            // taken as current.
            if (!File.Exists(cached)) { Log.Info("layer " + state.Layer + " is current"); return UpdateResult.Done; }
            layer = LayerFiles.Open(cached); // this version's own copy: what the user agreed to
            // Problems compares the home with this layer; any difference is written back from the
            // cached copy.
            var drift = Octopus.Setup.Layer.Problems(layer, home);
            if (drift.Count == 0) { Log.Info("layer " + state.Layer + " is current and whole"); return UpdateResult.Done; }
            foreach (var line in drift) Log.Warn(line); // changed by hand, or left unfinished: rewritten as agreed
            // The open-app check comes after the drift is logged, so the log shows what is waiting
            // to be rewritten.
            if (!skipApp && App.IsRunning()) throw new DeferredException("Octopus is open: the layer is written again once it is closed");
        }
        ApplyLayer(layer, home, options, state, app, progress);
        return UpdateResult.Done;
    }

    /// <summary>Write a verified layer and record it.</summary>
    public static void ApplyLayer(LayerFiles layer, OctopusHome home, Options options, State state, AppInstall? app, Progress progress)
    {
        progress.Step("Updating Octopus to " + layer.Version);
        var applied = new List<string>();
        // state.Plugins still holds the previous list here and is replaced only after Apply
        // returns.
        Layer.Apply(layer, home, options.DataDir, state.Plugins, applied);
        foreach (var notice in applied) Log.Warn(notice);
        CheckAppVersion(layer, app);
        state.Home = home.Root;
        state.Layer = layer.Version;
        state.Domain = layer.Domain;
        state.Plugins = layer.Plugins.Select(p => p.Package).ToList();
        state.UpdatedAt = Now();
        state.Save(options.DataDir);
        // Register runs only when the Run value already exists, so an install made with
        // --no-register stays unregistered.
        if (!options.NoRegister && Registered()) Register(options, app, layer.Version); // keep the version Settings shows current
        Log.Info("Octopus layer " + layer.Version + " applied");
    }

    /// <summary>Replaces this bootstrapper with the channel's newer one; the caller restarts into
    /// it.</summary>
    public static bool ReplaceSelf(Channel channel, Options options, Progress progress, CancellationToken cancel)
    {
        var own = System.Reflection.Assembly.GetExecutingAssembly().Location;
        var self = Path.Combine(options.DataDir, ExeName);
        var old = Path.Combine(options.DataDir, "OctopusSetup.old.exe");
        try { if (File.Exists(old)) File.Delete(old); } // the previous self-update's leftover
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        if (channel.Setup is null || options.AfterSelfUpdate) return false; // already done once, or the feed has none
        // Only the copy in the data directory replaces itself; a run from anywhere else returns
        // false and goes on with its update.
        if (!string.Equals(Path.GetFullPath(own), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase)) return false; // not the installed file
        // Compares with this build's major.minor.build: a feed offering 2.0.1 against own 2.0.1
        // returns false, while 2.0.2 goes on.
        if (Versions.Compare(channel.Setup.Version, Program.OwnVersion) <= 0) return false;
        progress.Step("Updating OctopusSetup " + Program.OwnVersion + " to " + channel.Setup.Version);
        var download = Path.Combine(options.DataDir, "OctopusSetup.download.exe");
        // Downloaded beside the installed copy and checked for size and hash before the running
        // file is touched.
        Net.Download(channel.Setup.Url, download, channel.Setup, progress, cancel);
        // A running executable can be renamed on Windows but not deleted, so the current file
        // moves to the old name and the next run deletes it.
        File.Move(self, old);
        try { File.Move(download, self); }
        catch { File.Move(old, self); throw; } // the running build is put back in place
        Log.Info("OctopusSetup " + channel.Setup.Version + " is in place of " + Program.OwnVersion);
        return true;
    }

    private static bool SelfUpdate(Channel channel, Options options, Progress progress, CancellationToken cancel)
    {
        if (!ReplaceSelf(channel, options, progress, cancel)) return false;
        var self = Path.Combine(options.DataDir, ExeName);
        // Arguments containing a space are quoted again; --after-self-update makes the new process
        // skip ReplaceSelf, so the replacement cannot loop.
        var forwarded = Environment.GetCommandLineArgs().Skip(1)
            .Select(a => a.Contains(' ') ? "\"" + a + "\"" : a).Append("--after-self-update");
        var start = new ProcessStartInfo(self, string.Join(" ", forwarded)) { UseShellExecute = false };
        // The new process is not waited for; with --quiet forwarded it waits up to LockWait for
        // the data-directory lock that this process frees on return.
        Process.Start(start)?.Dispose();
        Log.Info("OctopusSetup " + channel.Setup!.Version + " takes over this update");
        return true;
    }

    // ------------------------------------------------------------ extensions

    private static bool Registered()
    {
        // Only the presence of the value is tested, not the path it points to.
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        return run?.GetValue(RunValue) is not null;
    }

    private static void Register(Options options, AppInstall? app, string layerVersion)
    {
        var self = System.Reflection.Assembly.GetExecutingAssembly().Location;
        var installed = Path.Combine(options.DataDir, ExeName);
        // A run from elsewhere copies itself over the installed exe, so the registered commands
        // point at a file inside the data directory.
        if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
            File.Copy(self, installed, overwrite: true);
        // The data directory is passed explicitly, so the logon update and the uninstaller act on
        // this directory.
        var dir = " --data-dir \"" + options.DataDir + "\"";
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            run.SetValue(RunValue, "\"" + installed + "\" --update --quiet" + dir);
        using var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey);
        uninstall.SetValue("DisplayName", "Octopus");
        // With no app, as under --skip-app, Settings shows the layer version and the
        // bootstrapper's icon.
        uninstall.SetValue("DisplayVersion", app?.Version ?? layerVersion);
        uninstall.SetValue("Publisher", "Octopus");
        uninstall.SetValue("DisplayIcon", app?.Exe ?? installed);
        uninstall.SetValue("InstallLocation", options.DataDir); // the updater's own folder, where still present
        uninstall.SetValue("UninstallString", "\"" + installed + "\" --uninstall" + dir);
        uninstall.SetValue("QuietUninstallString", "\"" + installed + "\" --uninstall --quiet" + dir);
        uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
        uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        uninstall.SetValue("EstimatedSize", 1024, RegistryValueKind.DWord); // KB: the layer, never the app's own size
        Log.Info("updater registered: " + installed);
    }

    // --------------------------------------------------------------- removal

    public static void Uninstall(Options options, Progress progress, CancellationToken cancel)
    {
        var state = State.Load(options.DataDir);
        var skipApp = options.SkipApp || state?.SkipApp is true;
        // Both open-app checks come before anything is removed, so a refusal leaves everything in
        // place.
        if (!skipApp && App.IsRunning()) throw new UserActionException("Octopus is open. Quit it (also from the tray icon), then try again.");
        if (state?.FormerHome is not null && App.FormerHostIsRunning())
            throw new UserActionException("DeepSeek Harness is open. Quit it (also from the tray icon), then try again.");
        cancel.ThrowIfCancellationRequested(); // a cancel, too, leaves everything in place; once removing, it runs to the end
        progress.Step("Removing Octopus");
        // schema 1 can still hold the layer in the other app after a declined transfer
        var home = state?.FormerHome is not null ? new OctopusHome(state.FormerHome) : HomeOf(options, state);
        // The layer is removed using the recorded plugins; with no state the list is empty.
        Layer.Remove(home, options.DataDir, state?.Plugins ?? new());
        if (!skipApp)
        {
            var app = App.Find();
            // The app is uninstalled only when found; a missing app is not an error.
            if (app is not null) App.Uninstall(app);
        }
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
        {
            var v = run?.GetValue(RunValue) as string;
            // The Run value is deleted only when it names this data directory, so another
            // directory's registration survives.
            if (v is not null && v.IndexOf(options.DataDir, StringComparison.OrdinalIgnoreCase) >= 0) run!.DeleteValue(RunValue, throwOnMissingValue: false);
        }
        using (var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            var location = uninstall?.GetValue("InstallLocation") as string;
            // The Settings entry is deleted only when its InstallLocation is exactly this data
            // directory.
            if (location is not null && string.Equals(location, options.DataDir, StringComparison.OrdinalIgnoreCase))
            {
                // The read-only handle is closed before the whole key is deleted.
                uninstall!.Dispose();
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            }
        }
        // The logs folder and the bootstrapper's exe are not in this list: the log keeps this
        // run's lines, and the exe is handled below.
        foreach (var name in new[] { "state.json", "layers", "base", "staged", "staged.json", "last-update.json" })
        {
            var path = Path.Combine(options.DataDir, name);
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
        Log.Info("Octopus is removed; chats and the person's own settings stay in " + home.Root);
        // The bootstrapper cannot delete its own binary while it is running: a detached command does, seconds from now.
        var self = Path.Combine(options.DataDir, ExeName);
        if (File.Exists(self))
        {
            // ping sends three echoes to the loopback address, a pause of about two seconds, so
            // this process can exit before del removes the exe and any old copy; /f also deletes
            // read-only files and /q skips prompts.
            var args = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + self + "\" \"" + Path.Combine(options.DataDir, "OctopusSetup.old.exe") + "\"";
            var start = new ProcessStartInfo("cmd.exe", args) { CreateNoWindow = true, UseShellExecute = false };
            Process.Start(start)?.Dispose();
        }
    }
}
