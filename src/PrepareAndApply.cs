/*
 * Runs the three steps the app asks of the setup program: Check answers with one JSON line,
 * Prepare downloads and checks the update into the staged folder while nothing installed changes,
 * and Apply installs it after the app has closed. Apply hands the work to an ApplyRun, with a
 * window or without one. The run waits for the app, takes a mutex for the data folder, calls
 * ApplyNow, and then records the outcome in last-update.json and as a done line. Outcomes map to
 * exit codes, and Reopen decides from the outcome whether the app starts again and with which
 * flag.
 */
namespace Octopus.Setup
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;

    // What the app needs from the setup program:
    //   Check     what is installed and what the feed offers, as one JSON line
    //   Prepare   download and check the offered update into the staged folder
    //   Apply     after Octopus has closed: install the staged update and open Octopus
    // Each apply leaves its end in last-update.json.
    internal static class LastUpdate
    {
        /// <summary>
        /// Records one apply outcome for the app to read. Any failure here is only logged, so
        /// writing the record never changes the outcome or the exit code.
        /// </summary>
        public static void Write(Options options, bool skipApp, ApplyOutcome outcome, string message)
        {
            try
            {
                JsonObject o = new JsonObject();
                o["schema"] = 1;
                // The enum name is lowercased, so Deferred is written as deferred, the same word
                // the done line uses.
                o["result"] = outcome.ToString().ToLowerInvariant();
                o["at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                o["message"] = message;
                // Versions are read again after the apply, so they show what is installed now. The
                // app version is null when the app is skipped or not found.
                o["app"] = skipApp ? null : App.Find()?.Version;
                o["layer"] = State.Load(options.DataDir)?.Layer;
                Directory.CreateDirectory(options.DataDir);
                Layer.WriteAtomic(Path.Combine(options.DataDir, "last-update.json"), Json.Write(o));
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
    }

    /// <summary>
    /// The commands the app runs; each writes its answer as JSON lines and returns the process exit
    /// code.
    /// </summary>
    internal static class InApp
    {
        /// <summary>
        /// Sent as protocol in every check answer.
        /// </summary>
        public const int Protocol = 1;

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks down to the innermost exception and returns its message, so the app sees the
        /// underlying cause instead of a wrapper's text.
        /// </summary>
        private static string Reason(Exception e)
        {
            while (e.InnerException != null)
            {
                e = e.InnerException;
            }

            return e.Message;
        }

        /// <summary>
        /// Writes the done line, with the message only when one is given, and returns the numeric
        /// UpdateResult as the exit code.
        /// </summary>
        public static int Done(string result, UpdateResult code, string message = null)
        {
            Lines.Write(message == null
                ? Lines.Event("done", ("result", result))
                : Lines.Event("done", ("result", result), ("message", message)));
            return (int)code;
        }

        // Runs silently: besides the line it answers, nothing is shown.
        public static int Check(Options options)
        {
            // With lines on and the log's echo off, the JSON answer is the only thing written.
            Lines.Enabled = true;
            Log.Echo = false;

            JsonObject answer = Lines.Event("check",
                ("protocol", InApp.Protocol),
                ("setup", Program.OwnVersion));
            try
            {
                State state = State.Load(options.DataDir);
                answer["installed"] = state != null;
                // Not being installed is a normal answer, not an error, so the exit code is 0.
                if (state == null)
                {
                    answer["available"] = false;
                    Lines.Write(answer);
                    return 0;
                }

                // No cancellation token: a check either completes or ends up in the error field.
                Channel channel = Channel.Load(Setup.FeedOf(options, state, false), options.AllowHttp || state.AllowHttp, CancellationToken.None);
                Offer offer = Offer.Of(channel, options, state);
                // A missing or unusable staged record is null here, and Missing then counts every
                // offered file.
                Staged staged = Staged.Load(options.DataDir);
                long missing = offer.Missing(options.DataDir, staged);

                JsonObject app = new JsonObject();
                app["version"] = offer.Installed?.Version;
                app["offered"] = channel.App.Version;
                app["newer"] = offer.AppNewer;
                app["folder"] = offer.Installed?.Location;
                JsonObject layer = new JsonObject();
                layer["version"] = state.Layer;
                layer["offered"] = channel.Layer.Version;
                layer["newer"] = offer.LayerNewer;
                answer["app"] = app;
                answer["layer"] = layer;
                answer["available"] = offer.Any;
                // Bytes is 0 both when everything is staged and when nothing is offered, which is
                // why staged also requires an offer.
                answer["bytes"] = missing;

                // an update is offered and everything it needs is already staged
                answer["staged"] = offer.Any && missing == 0;
                answer["metered"] = Connection.IsMetered(options);
                Lines.Write(answer);
                return 0;
            }
            catch (Exception e)
            {
                // The answer keeps every field set before the failure, adds the innermost message,
                // and the exit code is 1.
                answer["error"] = Reason(e);
                Lines.Write(answer);
                return 1;
            }
        }

        // Downloads and checks the update while nothing has been changed yet.
        public static int Prepare(Options options)
        {
            // Shared with the timer callback. In the catch filter it separates a cancel caused by
            // metering from every other failure.
            bool metered = false;
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                System.Threading.Timer meterWatch = null;
                try
                {
                    State state = State.Load(options.DataDir);
                    if (state == null)
                    {
                        return InApp.Done("not-installed", UpdateResult.Done);
                    }

                    // In the background a metered connection stops the prepare before any network
                    // use; a prepare started in the foreground downloads anyway.
                    if (options.Background && Connection.IsMetered(options))
                    {
                        Log.Info("the connection is metered: the update is downloaded once the person asks for it");
                        return InApp.Done("metered", UpdateResult.Metered);
                    }

                    // In the background, a connection that becomes metered while downloading stops the prepare.
                    if (options.Background)
                    {
                        // Polls every 15 seconds, starting after the first 15. The flag is set
                        // before Cancel, so by the time the download sees the cancel, the catch
                        // filter finds metered true.
                        meterWatch = new System.Threading.Timer(_ =>
                        {
                            if (metered || !Connection.IsMetered(options))
                            {
                                return;
                            }
                            metered = true;
                            cancel.Cancel();
                        }, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
                    }

                    Channel channel = Channel.Load(Setup.FeedOf(options, state, false), options.AllowHttp || state.AllowHttp, cancel.Token);
                    Progress progress = new Progress(s => Log.Info(s));

                    // Runs with the same token before the offer is worked out, so a metered cancel
                    // can stop it too.
                    Setup.ReplaceSelf(channel, options, progress, cancel.Token);

                    Offer offer = Offer.Of(channel, options, state);
                    if (!offer.Any)
                    {
                        // Nothing is newer, so any earlier staged files and their record are
                        // removed and no outdated record remains.
                        Staged.Clear(options.DataDir);
                        Log.Info("nothing to prepare: layer " + state.Layer + " is current");
                        return InApp.Done("current", UpdateResult.Done);
                    }

                    Staged staged = new Staged { Feed = channel.Source.AbsoluteUri, PreparedAt = InApp.Now() };
                    string folder = Staged.Dir(options.DataDir);

                    // one bar for everything that will be downloaded: the app first, then the layer
                    long total = Math.Max(1, (offer.AppNewer ? channel.App.Size : 0) + (offer.LayerNewer ? channel.Layer.Size : 0));
                    // before counts the bytes of the files already finished. total is at least 1,
                    // so nothing is divided by zero when both sizes are 0.
                    long before = 0;
                    int shown = -1;
                    // Each download reports a fraction of its own size, and this maps it onto the
                    // shared bar. With a 30 MB app and a 10 MB layer, total is 40 MB; halfway
                    // through the layer, before is 30 MB, giving (30 + 0.5 × 10) × 100 / 40 = 87
                    // percent.
                    Progress Scaled(long size)
                    {
                        return new Progress(
                            s => Log.Info(s),
                            fraction =>
                            {
                                if (fraction == null)
                                {
                                    return;
                                }
                                int percent = (int)Math.Min(100, (before + fraction.Value * size) * 100 / total);
                                // A line is written only when the whole percent changes, which
                                // keeps the output to at most one line per percent.
                                if (percent == shown)
                                {
                                    return;
                                }
                                shown = percent;
                                Lines.Write(Lines.Event("progress", ("percent", percent)));
                            });
                    }

                    if (offer.AppNewer)
                    {
                        // The record takes its name from the returned path, so it names whatever
                        // file FetchApp saved.
                        string path = Setup.FetchApp(channel, folder, Scaled(channel.App.Size), cancel.Token);
                        staged.App = new StagedFile
                        {
                            Version = channel.App.Version,
                            Name = Path.GetFileName(path),
                            Sha256 = channel.App.Sha256,
                            Size = channel.App.Size,
                            Signer = channel.App.Signer,
                        };
                        // Moves the bar's starting point past the app, so the layer's progress
                        // continues from there.
                        before += channel.App.Size;
                    }

                    if (offer.LayerNewer)
                    {
                        // The name carries the version, so staged archives of different versions
                        // never share a name.
                        string path = Path.Combine(folder, "octopus-layer-" + channel.Layer.Version + ".zip");
                        Net.Download(channel.Layer.Url, path, channel.Layer, Scaled(channel.Layer.Size), cancel.Token);
                        Setup.OpenLayer(path, channel.Layer.Version, channel.Domain);   // the archive is checked now
                        // The layer record gets no Signer, so ToJson leaves that key out.
                        staged.Layer = new StagedFile
                        {
                            Version = channel.Layer.Version,
                            Name = Path.GetFileName(path),
                            Sha256 = channel.Layer.Sha256,
                            Size = channel.Layer.Size,
                        };
                    }

                    staged.Save(options.DataDir);   // written only once every file is in place
                    // Runs after the save, so besides partial downloads only the files the new
                    // record names survive.
                    staged.RemoveOthers(options.DataDir);
                    Log.Info("prepared: app " + (staged.App?.Version ?? "unchanged") + ", layer " + (staged.Layer?.Version ?? "unchanged"));
                    return InApp.Done("staged", UpdateResult.Done);
                }
                catch (OperationCanceledException) when (metered)
                {
                    // Only cancels seen with metered set end here; a cancel for any other reason
                    // falls through to the general catch as a failure.
                    Log.Info("the connection became metered: the download goes on once the person asks for it");
                    return InApp.Done("metered", UpdateResult.Metered);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    return InApp.Done("failed", UpdateResult.Failed, InApp.Reason(e));
                }
                finally
                {
                    // Stops the metering timer before the token source is disposed at the end of
                    // the using block.
                    meterWatch?.Dispose();
                }
            }
        }

        public static int Apply(Options options)
        {
            // Announces this process id first, before any window or waiting.
            Lines.Write(Lines.Event("waiting", ("pid", Process.GetCurrentProcess().Id)));

            // A window is shown while it installs; without one (quiet run, or it could not be shown) the work
            // is the same.
            ApplyRun run = new ApplyRun(options);
            if (!options.Quiet)
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Run returns once the form closes, and the exit code then comes from the
                    // outcome the run recorded.
                    Application.Run(new UpdateForm(run));
                    return run.ExitCode;
                }
                catch (Exception e)
                {
                    Log.Error(e);   // the window could not be shown: do the same without it
                    // Work that has begun is not repeated, so only the reopen runs here. If the
                    // work never began, it runs below without a window.
                    if (run.Started)
                    {
                        run.Reopen();
                        return run.ExitCode;
                    }
                }
            }

            // A progress that drops every step; the log opened in Work still records what happens.
            run.Work(new Progress(s => { }));
            run.Reopen();
            return run.ExitCode;
        }

        // After the app has left. Everything is checked on disk before it is used.
        public static ApplyOutcome ApplyNow(Options options, State state, Progress progress)
        {
            // Either the command line or the installed state can skip the app.
            bool skipApp = options.SkipApp || state.SkipApp;
            WaitForApp(options, skipApp, progress);

            Staged staged = Staged.Load(options.DataDir);
            if (staged == null)
            {
                // Load gives null for a missing, older-schema or malformed record, and each of
                // these takes the full update from the feed instead.
                Log.Info("nothing was prepared: updating from the feed");
                options.AfterSelfUpdate = true;
                Setup.Update(options, progress, CancellationToken.None);
                return ApplyOutcome.Updated;
            }

            // the layer is checked and opened before anything is replaced
            LayerFiles layerFiles = null;
            string layerPath = null;
            // The layer is used only when it is newer than the installed one. An already installed
            // layer is skipped, and its staged file is removed with the rest at the end.
            if (staged.Layer != null && Versions.Compare(staged.Layer.Version, state.Layer ?? "0") > 0)
            {
                layerPath = Staged.Verified(options.DataDir, staged.Layer);
                layerFiles = Setup.OpenLayer(layerPath, staged.Layer.Version, null);
            }

            AppInstall app = null;
            if (!skipApp)
            {
                app = App.Find();
                // With no app found, the staged app is installed; app then holds the newly
                // installed app for the layer step.
                if (staged.App != null && (app == null || SemVer.Compare(app.Version, staged.App.Version) < 0))
                {
                    string path = Staged.Verified(options.DataDir, staged.App);
                    app = Setup.InstallApp(path, staged.App.Version, staged.App.Signer, app, progress, true);
                }
            }

            if (layerFiles != null)
            {
                if (!skipApp && App.IsRunning())
                {
                    // Checked after the app install and before the layer. The staged record is not
                    // cleared, so a later apply finds the app no longer newer and installs only
                    // the layer.
                    throw new DeferredException("Octopus was opened before its update was done, so the update waits.");
                }

                Setup.ApplyLayer(layerFiles, Setup.HomeOf(options, state), options, state, app, progress);

                // the checked archive is kept with the installed layers
                string cached = Path.Combine(options.DataDir, "layers", Path.GetFileName(layerPath));
                Directory.CreateDirectory(Path.GetDirectoryName(cached));
                if (File.Exists(cached))
                {
                    // An archive of the same name already kept is deleted first, because File.Move
                    // fails when the target exists.
                    File.Delete(cached);
                }

                File.Move(layerPath, cached);
                Setup.KeepOnlyLayer(cached);
            }

            // Reached only when every step succeeded. Any exception above leaves the staged record
            // for another try, except a failed check, which has already cleared it.
            Staged.Clear(options.DataDir);
            Log.Info("the update is installed: app " + (app?.Version ?? "not handled here") + ", layer " + state.Layer);
            return ApplyOutcome.Updated;
        }

        /// <summary>
        /// Both waits use WaitSeconds separately, so the whole wait can last twice that: 30 gives
        /// up to 30 seconds for the process and 30 more for other instances.
        /// </summary>
        private static void WaitForApp(Options options, bool skipApp, Progress progress)
        {
            progress.Step("Waiting for Octopus to close");
            TimeSpan limit = TimeSpan.FromSeconds(options.WaitSeconds);
            try
            {
                using (Process process = Process.GetProcessById(options.WaitFor))
                {
                    // WaitForExit takes milliseconds, so the limit is converted; if a process with
                    // that id is still running afterwards, the apply stops with nothing changed.
                    if (!process.WaitForExit((int)limit.TotalMilliseconds))
                    {
                        throw new UserActionException("Octopus did not close, so nothing was changed.");
                    }
                }
            }
            catch (ArgumentException)
            {
                // already gone
            }

            if (skipApp)
            {
                return;
            }

            // wait until no other Octopus program runs any more
            DateTime stopAt = DateTime.UtcNow + limit;
            // Polls four times a second; the deadline is counted from the end of the first wait.
            while (App.IsRunning())
            {
                if (DateTime.UtcNow > stopAt)
                {
                    throw new UserActionException(
                        "Another Octopus program is still running (a window, or its command line in a terminal), so nothing was changed. Close it, then try again.");
                }

                Thread.Sleep(250);
            }
        }

        public static void Open(Options options, bool skipApp, string flag)
        {
            try
            {
                if (options.AppExe != null)
                {
                    App.LaunchStandIn(options.AppExe, flag);
                    return;
                }

                if (skipApp)
                {
                    return;
                }

                AppInstall app = App.Find();
                if (app != null)
                {
                    App.Launch(app, flag);
                }
                else
                {
                    Log.Warn("there is no Octopus app to open");
                }
            }
            catch (Exception e)
            {
                // Launch failures are only logged, so opening the app never changes the outcome or
                // the exit code.
                Log.Error(e);
            }
        }

        /// <summary>
        /// Used when the command line could not be read into Options. The raw arguments are
        /// searched by hand so the app can still be reopened with --update-failed, and every
        /// failure is swallowed.
        /// </summary>
        public static void ReopenAfterUsageError(string[] args)
        {
            try
            {
                Log.Echo = false;

                int at = Array.IndexOf(args, "--app-exe");
                // The path must follow the flag; a trailing --app-exe with no value is ignored.
                if (at >= 0 && at + 1 < args.Length)
                {
                    App.LaunchStandIn(Path.GetFullPath(args[at + 1]), "--update-failed");
                    return;
                }

                if (args.Contains("--skip-app") || args.Contains("--skip-dsh"))
                {
                    return;
                }

                AppInstall app = App.Find();
                if (app != null)
                {
                    App.Launch(app, "--update-failed");
                }
            }
            catch (Exception)
            {
            }
        }
    }

    // One apply run: the install, then whether Octopus opens again
    internal sealed class ApplyRun
    {
        private readonly Options options;
        /// <summary>
        /// Makes Reopen act at most once, even when both the window path and the fallback path call
        /// it.
        /// </summary>
        private bool reopened;
        /// <summary>
        /// Starts from the command line and takes in the state's setting during Work; Reopen and
        /// the written record both use it.
        /// </summary>
        private bool skipApp;

        public ApplyRun(Options options)
        {
            this.options = options;
            // Failed until ApplyNow returns, so a run that stops early reports failure.
            this.Outcome = ApplyOutcome.Failed;
            this.skipApp = options.SkipApp;
        }

        public ApplyOutcome Outcome;
        public string Message;
        public bool Started;
        /// <summary>
        /// Updated gives 0, Deferred gives 2, and Failed or NoApp give 1.
        /// </summary>
        public int ExitCode => this.Outcome == ApplyOutcome.Updated ? 0 : (this.Outcome == ApplyOutcome.Deferred ? 2 : 1);

        public void Work(Progress progress)
        {
            // Set first, so Apply can tell after a window failure that the work has already begun.
            this.Started = true;
            try
            {
                Directory.CreateDirectory(this.options.DataDir);
                Log.Open(Path.Combine(this.options.DataDir, "logs", "setup.log"));
                Log.Echo = false;
                Log.Info("OctopusSetup " + Program.OwnVersion + " applies an update for process " + this.options.WaitFor +
                         ": " + string.Join(" ", Environment.GetCommandLineArgs().Skip(1)));

                // A missing state throws into the general catch and ends as Failed or NoApp.
                State state = State.Load(this.options.DataDir)
                              ?? throw new InvalidOperationException("Octopus is not installed here");

                // the installed state can ask to skip the app as well
                this.skipApp = this.options.SkipApp || state.SkipApp;

                using (System.Threading.Mutex mutex = Program.DataMutex(this.options.DataDir))
                {
                    // Take either returns true or throws, so held is always true once the try is
                    // reached.
                    bool held = ApplyRun.Take(mutex, progress);
                    try
                    {
                        this.Outcome = InApp.ApplyNow(this.options, state, progress);
                        // Cleared on success, so the done line carries no message.
                        this.Message = null;
                    }
                    finally
                    {
                        if (held)
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
            catch (DeferredException e)
            {
                // A deferred update is logged as information, not as an error; it exits with 2 and
                // the app is not reopened.
                Log.Info(e.Message);
                this.Outcome = ApplyOutcome.Deferred;
                this.Message = e.Message;
            }
            catch (Exception e)
            {
                Log.Error(e);
                // UserActionException messages are already written for the person and pass through
                // unchanged; every other message gets a prefix.
                this.Message = e is UserActionException
                    ? e.Message
                    : "The update could not be installed: " + e.Message;
                // NoApp only when the app is handled and none is found after the failure, so
                // Reopen has nothing to start.
                this.Outcome = this.skipApp || App.Find() != null ? ApplyOutcome.Failed : ApplyOutcome.NoApp;
            }

            // Runs after either catch as well as after success, so every apply that reaches Work
            // leaves its record and one done line.
            LastUpdate.Write(this.options, this.skipApp, this.Outcome, this.Message);
            Lines.Write(this.Message == null
                ? Lines.Event("done", ("result", this.Outcome.ToString().ToLowerInvariant()))
                : Lines.Event("done", ("result", this.Outcome.ToString().ToLowerInvariant()), ("message", this.Message)));
        }

        private static bool Take(System.Threading.Mutex mutex, Progress progress)
        {
            try
            {
                // A zero wait tests the mutex without blocking, so the waiting step appears only
                // when another update holds it.
                if (mutex.WaitOne(TimeSpan.Zero))
                {
                    return true;
                }

                progress.Step("Waiting for another Octopus update to finish");
                if (mutex.WaitOne(TimeSpan.FromMinutes(10)))
                {
                    return true;
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous holder ended without releasing the mutex; the wait still gives
                // ownership to this thread, so it counts as held.
                return true;
            }

            throw new UserActionException("Another Octopus update did not finish within ten minutes, so nothing was changed.");
        }

        // Opens Octopus again, at most once, unless the update was deferred or there is no app to open.
        public void Reopen()
        {
            if (this.reopened || !this.options.Relaunch ||
                this.Outcome == ApplyOutcome.Deferred || this.Outcome == ApplyOutcome.NoApp)
            {
                return;
            }

            this.reopened = true;
            string flag = this.Outcome == ApplyOutcome.Updated ? "--updated" : "--update-failed";
            // A failed run still reopens the app, with --update-failed instead of --updated.
            InApp.Open(this.options, this.skipApp, flag);
        }
    }
}
