// One test a job of ../shared/JOBS.md, each run the way its user runs it: the program under mono
// with a HOME of its own, against the feed, app and installer stand-ins; the window jobs through
// the program's own forms, with the app skipped and nothing registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Octopus.Setup.Tests;

public class JobTests
{
    /// <summary>
    /// Mono stores each HKCU key as a folder under ~/.mono/registry with its values in a values.xml
    /// file; the tests read that file to see what the program registered, using the lowercased
    /// folder names.
    /// </summary>
    private static string RegistryKey(string home, string name) =>
        Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", name);

    private static string Launches(string home) => Path.Combine(Support.AppDir(home), "launches.log");

    [Fact]
    public void Version_prints_this_builds_version()
    {
        var (code, output, _) = Support.Run(Support.TempDir(), "--version");
        Assert.Equal(0, code);
        // The printed version must equal Program.OwnVersion and also have exactly three numeric
        // parts, such as 1.2.3.
        Assert.Equal(Program.OwnVersion, output.Trim());
        Assert.Matches(@"^\d+\.\d+\.\d+$", output.Trim());
    }

    [Fact]
    public void Check_signature_prints_valid_or_why_not_and_usage_on_a_wrong_argument_count()
    {
        var installer = Path.Combine(Path.GetDirectoryName(Support.MakeFeed())!, "Octopus-1.0.0-win-x64.exe");
        var home = Support.TempDir();
        // A good signature by the named signer prints "valid" and exits 0; a different signer
        // exits 1 and names the wanted signer in the reason.
        Assert.Equal((0, "valid"), Trim(Support.Run(home, "--check-signature", installer, "Octopus Test Signing")));
        var (code, output, _) = Support.Run(home, "--check-signature", installer, "Someone Else");
        Assert.Equal(1, code);
        Assert.Contains("not Someone Else", output);
        (code, _, var err) = Support.Run(home, "--check-signature", installer);
        Assert.Equal(1, code);
        Assert.Contains("--check-signature FILE SIGNER", err);
    }

    /// <summary>
    /// Drops the error stream and trims the output so a run's result compares as a plain pair.
    /// </summary>
    private static (int, string) Trim((int Code, string Out, string Err) r) => (r.Code, r.Out.Trim());

    [Fact]
    public void Bad_command_line_gives_a_message_an_error_line_and_reopens_the_app_when_asked()
    {
        var home = Support.TempDir();
        // An unknown option fails with code 1, leaves standard output empty and reports on
        // standard error.
        var (code, output, err) = Support.Run(home, "--bogus", "--quiet");
        Assert.Equal(1, code);
        Assert.Equal("", output);
        Assert.Contains("unknown option --bogus", err);

        (code, output, _) = Support.Run(home, "--prepare", "--metered", "maybe", "--json");
        Assert.Equal(1, code);
        Assert.Equal("{\"event\":\"error\",\"message\":\"--metered takes yes or no, not maybe\"}", Json.Write(Json.ParseObject(output.Trim())));

        var app = Support.StandInApp();
        (code, _, _) = Support.Run(home, "--update", "--wait-for", "0", "--relaunch", "--quiet", "--skip-app", "--app-exe", app);
        Assert.Equal(1, code);
        // The relaunched app starts after the run has returned, so the test waits for its log to
        // appear.
        Assert.True(Support.Eventually(() => File.Exists(Path.Combine(Path.GetDirectoryName(app)!, "launches.log"))));
        Assert.Equal("--update-failed", File.ReadAllText(Path.Combine(Path.GetDirectoryName(app)!, "launches.log")).Trim());
    }

    [Fact]
    public void Install_window_installs_from_its_button_then_finishes()
    {
        var feed = Support.MakeFeed();
        var home = Support.TempDir();
        var data = Support.TempDir();
        // --skip-app and --no-register keep the window test from running the app installer or
        // writing registry entries.
        var options = Options.Parse(new[] { "--feed", feed, "--home", home, "--data-dir", data, "--skip-app", "--no-register" });
        SetupForm? form = null;
        // Support.Drive clicks the named buttons in turn: Install, then Finish once the install is
        // done.
        Support.Drive(() => form = new SetupForm(options), "Install", "Finish");
        Assert.Equal(0, form!.ExitCode);
        Assert.Equal("1.0", State.Load(data)!.Layer);
        // Problems returns an empty list when every layer file in the home matches the layer zip.
        Assert.Empty(Layer.Problems(LayerFiles.Open(Path.Combine(data, "layers", "octopus-layer-1.0.zip")), new OctopusHome(home)));
    }

    [Fact]
    public void Install_window_offers_try_again_after_a_failure()
    {
        var data = Support.TempDir();
        // The feed file does not exist, so the install fails and the window offers Try again;
        // Cancel then closes it with code 1.
        var options = Options.Parse(new[] { "--feed", Path.Combine(data, "none.json"), "--home", Support.TempDir(), "--data-dir", data, "--skip-app", "--no-register" });
        SetupForm? form = null;
        Support.Drive(() => form = new SetupForm(options), "Install", "Try again", "Cancel");
        Assert.Equal(1, form!.ExitCode);
        // A failed install leaves no state record behind.
        Assert.Null(State.Load(data));
    }

    [Fact]
    public void Quiet_install_brings_the_app_at_the_offered_version_the_layer_the_entries_and_opens_the_app()
    {
        var feed = Support.MakeFeed();
        var home = Support.TempDir();
        var (code, _, err) = Support.Run(home, "--quiet", "--feed", feed);
        Assert.True(code == 0, err);
        var check = Support.Check(home);
        Assert.Equal("1.0.0", check.Obj("app")!.Str("version"));
        Assert.Equal("1.0", check.Obj("layer")!.Str("version"));
        Assert.True(File.Exists(Path.Combine(home, ".octopus", "profiles", "desktop", "node_modules", "@octopus", "hello", "lib", "index.js")));
        // The logon entry under Run starts the installed copy with --update --quiet.
        Assert.Contains("--update --quiet", File.ReadAllText(Path.Combine(RegistryKey(home, "run"), "values.xml")));
        // The program's own uninstall entry runs it with --uninstall --quiet.
        Assert.Contains("--uninstall --quiet", File.ReadAllText(Path.Combine(RegistryKey(home, "uninstall"), "octopusdesktop", "values.xml")));
        // The app's entry is expected to carry SystemComponent after install.
        Assert.Contains("SystemComponent", File.ReadAllText(Path.Combine(RegistryKey(home, "uninstall"), "octopus", "values.xml")));
        // The program copies its own exe into the data folder.
        Assert.True(File.Exists(Path.Combine(Support.DataDir(home), Setup.ExeName)));
        Assert.True(Support.Eventually(() => File.Exists(Launches(home))));
    }

    [Fact]
    public void Uninstall_takes_out_the_layer_the_app_the_entries_the_data_and_then_the_exe()
    {
        var home = Support.TempDir();
        var data = Support.Install(home, Support.MakeFeed());
        // The person's text is put above the layer's content in AGENTS.md so the test can check
        // that uninstall keeps it.
        File.WriteAllText(Path.Combine(home, ".octopus", "AGENTS.md"), "My own notes.\n\n" + File.ReadAllText(Path.Combine(home, ".octopus", "AGENTS.md")));
        // The uninstall runs from the copy in the data folder, which must delete itself as the
        // last step.
        var (code, _, err) = Support.RunExe(Path.Combine(data, Setup.ExeName), home, "--uninstall", "--quiet");
        Assert.True(code == 0, err);
        // Only the layer's part is removed: one newline of the separator stays with the person's
        // text.
        Assert.Equal("My own notes.\n", File.ReadAllText(Path.Combine(home, ".octopus", "AGENTS.md")));
        Assert.False(Directory.Exists(Path.Combine(home, ".octopus", "profiles", "desktop", "node_modules", "@octopus", "hello")));
        Assert.False(Directory.Exists(Support.AppDir(home)));
        Assert.DoesNotContain("Octopus Updater", File.ReadAllText(Path.Combine(RegistryKey(home, "run"), "values.xml")));
        Assert.False(Directory.Exists(Path.Combine(RegistryKey(home, "uninstall"), "octopusdesktop")));
        // Apart from the exe, only the logs folder is left in the data folder.
        Assert.Equal(new[] { "logs" }, Directory.GetFileSystemEntries(data).Select(Path.GetFileName).Where(n => n != Setup.ExeName));
        // The exe removes itself after the run has ended, so the test waits for it to go.
        Assert.True(Support.Eventually(() => !File.Exists(Path.Combine(data, Setup.ExeName))));
    }

    [Fact]
    public void Logon_update_brings_app_and_layer_to_the_feed_rewrites_hand_changes_and_waits_while_the_app_is_open()
    {
        var home = Support.TempDir();
        var data = Support.Install(home, Support.MakeFeed());
        // A second feed offers app 1.1.0 and layer 1.1.
        var newer = Support.MakeFeed("1.1.0", "1.1");
        var app = Support.OpenApp();
        // While the app is open the update gives code 2 and changes nothing; the app is killed in
        // finally so it does not keep running if the assertion throws.
        try { Assert.Equal(2, Support.Run(home, "--update", "--quiet", "--feed", newer).Code); }
        finally { app.Kill(); app.WaitForExit(); }
        // The app stays at 1.0.0 because the open app blocked the update.
        Assert.Equal("1.0.0", Support.Check(home).Obj("app")!.Str("version"));

        var (code, _, err) = Support.Run(home, "--update", "--quiet", "--feed", newer);
        Assert.True(code == 0, err);
        // Support.Check is given the newer feed so the offered versions come from it.
        var check = Support.Check(home, newer);
        Assert.Equal("1.1.0", check.Obj("app")!.Str("version"));
        Assert.Equal("1.1", check.Obj("layer")!.Str("version"));

        var index = Path.Combine(home, ".octopus", "profiles", "desktop", "node_modules", "@octopus", "hello", "lib", "index.js");
        var original = File.ReadAllText(index);
        // A hand change to a layer file is expected to be overwritten on the next update and
        // logged.
        File.WriteAllText(index, "changed by hand");
        (code, _, err) = Support.Run(home, "--update", "--quiet", "--feed", newer);
        Assert.True(code == 0, err);
        Assert.Equal(original, File.ReadAllText(index));
        // The log names the package whose files were missing or changed.
        Assert.Contains("@octopus/hello is missing or changed", File.ReadAllText(Path.Combine(data, "logs", "setup.log")));
    }

    [Fact]
    public void Fetch_app_downloads_and_checks_the_installer_into_the_folder()
    {
        var dir = Support.TempDir();
        // Feed version 1.3.0 sets the installer's file name, which must be the last line printed.
        var (code, output, err) = Support.Run(Support.TempDir(), "--fetch-app", dir, "--feed", Support.MakeFeed("1.3.0"));
        Assert.True(code == 0, err);
        var file = Path.Combine(dir, "Octopus-1.3.0-win-x64.exe");
        Assert.Equal(file, output.Trim().Split('\n').Last());
        // VerifySignature throws if the downloaded installer is not signed by the named signer.
        App.VerifySignature(file, "Octopus Test Signing");
        // --fetch-app without a folder fails with code 1.
        Assert.Equal(1, Support.Run(Support.TempDir(), "--fetch-app", "--feed", Support.MakeFeed()).Code);
    }

    [Fact]
    public void Check_answers_one_line_with_what_is_installed_and_offered()
    {
        var home = Support.TempDir();
        // Before any install, --check reports not installed and nothing available, with protocol 1
        // and this build's version.
        Assert.Equal("{\"event\":\"check\",\"protocol\":1,\"setup\":\"" + Program.OwnVersion + "\",\"installed\":false,\"available\":false}",
            Support.Run(home, "--check").Out.Trim());
        Support.Install(home, Support.MakeFeed());
        var feed = Support.MakeFeed("1.1.0", "1.1");
        var check = Support.Check(home, feed);
        // Each part reports installed and offered versions and whether the offer is newer; the app
        // part also gives its folder.
        Assert.Equal("{\"version\":\"1.0.0\",\"offered\":\"1.1.0\",\"newer\":true,\"folder\":\"" + Support.AppDir(home) + "\"}", Json.Write(check.Obj("app")!));
        Assert.Equal("{\"version\":\"1.0\",\"offered\":\"1.1\",\"newer\":true}", Json.Write(check.Obj("layer")!));
        var channel = Channel.Load(feed, false, CancellationToken.None);
        // The bytes to download are the sum of the app and layer sizes from the feed; JSON numbers
        // read back as double.
        Assert.Equal((double)(channel.App.Size + channel.Layer.Size), check["bytes"]);
        Assert.Equal(true, check["available"]);
        Assert.Equal(false, check["staged"]);
        Assert.Equal(false, check["metered"]);

        var (code, output, _) = Support.Run(home, "--check", "--feed", Path.Combine(home, "missing.json"));
        Assert.Equal(1, code);
        Assert.NotNull(Json.ParseObject(output.Trim()).Str("error"));
    }

    [Fact]
    public void Prepare_stages_the_offered_update_reporting_progress_or_stops_on_a_metered_connection()
    {
        var home = Support.TempDir();
        var data = Support.Install(home, Support.MakeFeed());
        var feed = Support.MakeFeed("1.1.0", "1.1");
        Assert.Equal("{\"event\":\"done\",\"result\":\"metered\"}",
            Support.Run(home, "--prepare", "--background", "--metered", "yes", "--json", "--feed", feed).Out.Trim());

        var (code, output, _) = Support.Run(home, "--prepare", "--background", "--metered", "no", "--json", "--feed", feed);
        Assert.Equal(0, code);
        // Each output line is a JSON object: progress events, then one done line.
        var lines = output.Trim().Split('\n').Select(l => Json.ParseObject(l)).ToList();
        Assert.All(lines.Take(lines.Count - 1), l => Assert.Equal("progress", l.Str("event")));
        // The line before done reports 100 percent.
        Assert.Equal(100.0, lines[lines.Count - 2]["percent"]);
        Assert.Equal("staged", lines.Last().Str("result"));
        // Staging puts exactly the app installer and the layer zip in the staged folder.
        Assert.Equal(new[] { "Octopus-1.1.0-win-x64.exe", "octopus-layer-1.1.zip" }, Directory.GetFiles(Staged.Dir(data)).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("1.1", Staged.Load(data)!.Layer.Version);
        Assert.Equal(true, Support.Check(home, feed)["staged"]);
        // In a home with nothing installed, prepare reports not-installed.
        Assert.Equal("{\"event\":\"done\",\"result\":\"not-installed\"}", Support.Run(Support.TempDir(), "--prepare", "--json").Out.Trim());
    }

    [Fact]
    public void Apply_installs_what_was_staged_records_it_and_reopens_the_app()
    {
        var home = Support.TempDir();
        var data = Support.Install(home, Support.MakeFeed());
        var feed = Support.MakeFeed("1.1.0", "1.1");
        Assert.Equal(0, Support.Run(home, "--prepare", "--feed", feed).Code);
        // The process "true" exits at once, so its id names a process that is no longer running
        // and --wait-for does not block.
        var gone = System.Diagnostics.Process.Start("true")!;
        gone.WaitForExit();
        var (code, output, err) = Support.Run(home, "--update", "--wait-for", gone.Id.ToString(), "--relaunch", "--quiet", "--json");
        Assert.True(code == 0, err);
        Assert.Equal("{\"event\":\"done\",\"result\":\"updated\"}", output.Trim().Split('\n').Last());
        var last = Json.ParseObject(File.ReadAllText(Path.Combine(data, "last-update.json")));
        Assert.Equal(("updated", "1.1.0", "1.1"), (last.Str("result"), last.Str("app"), last.Str("layer")));
        // Applying the staged update clears the staged record.
        Assert.Null(Staged.Load(data));
        // The relaunched app receives --updated.
        Assert.True(Support.Eventually(() => File.Exists(Launches(home)) && File.ReadAllText(Launches(home)).Contains("--updated")));
    }

    [Fact]
    public void Apply_window_installs_the_full_update_when_nothing_was_staged_and_reopens_the_app()
    {
        var feed = Support.MakeFeed("1.0.0", "1.0");
        var home = Support.TempDir();
        var data = Support.TempDir();
        // Setup.Install is called directly to reach an installed layer 1.0 without the app or
        // registry.
        Setup.Install(Options.Parse(new[] { "--feed", feed, "--home", home, "--data-dir", data, "--skip-app", "--no-register" }), new Progress(_ => { }), CancellationToken.None);
        var app = Support.StandInApp();
        var options = Options.Parse(new[] { "--update", "--wait-for", "999999", "--relaunch", "--skip-app", "--app-exe", app,
            "--feed", Support.MakeFeed("1.0.0", "1.2"), "--home", home, "--data-dir", data, "--no-register" });
        var code = -1;
        // InApp.Apply is run on a UI thread and must install the full update itself.
        Support.OnUiThread(() => code = InApp.Apply(options));
        Assert.Equal(0, code);
        Assert.Equal("1.2", State.Load(data)!.Layer);
        Assert.Equal("updated", Json.ParseObject(File.ReadAllText(Path.Combine(data, "last-update.json"))).Str("result"));
        var launches = Path.Combine(Path.GetDirectoryName(app)!, "launches.log");
        Assert.True(Support.Eventually(() => File.Exists(launches)));
        Assert.Equal("--updated", File.ReadAllText(launches).Trim());
    }

    [Fact]
    public void Self_update_replaces_the_installed_copy_and_restarts_it()
    {
        var home = Support.TempDir();
        var data = Support.Install(home, Support.MakeFeed());
        // The feed offers setup 99.0.0, newer than this build, so the installed copy must replace
        // itself first.
        var feed = Support.MakeFeed("1.0.0", "1.0", setup: "99.0.0");
        var (code, _, err) = Support.RunExe(Path.Combine(data, Setup.ExeName), home, "--update", "--quiet", "--feed", feed);
        Assert.True(code == 0, err);
        var log = Path.Combine(data, "logs", "setup.log");
        // The replacement is restarted with --after-self-update, which the log shows once it has
        // run.
        Assert.True(Support.Eventually(() => File.ReadAllText(log).Contains("--after-self-update")));
        Assert.Contains("OctopusSetup 99.0.0 is in place of " + Program.OwnVersion, File.ReadAllText(log));
        // The restarted copy carries on with the update and does not replace itself again.
        Assert.True(Support.Eventually(() => File.ReadAllText(log).Split(new[] { "--after-self-update" }, StringSplitOptions.None).Last().Contains("is current and whole")));
        // Exactly one replacement is logged, so the restarted copy did not replace itself again.
        Assert.Single(File.ReadAllLines(log), l => l.Contains("is in place of"));
        // The old copy left by the replacement is gone by the end.
        Assert.False(File.Exists(Path.Combine(data, "OctopusSetup.old.exe")));
    }

    [Fact]
    public void Former_host_loses_the_layer_and_the_record_migrates()
    {
        var feed = Support.MakeFeed();
        var former = new OctopusHome(Support.TempDir());
        var home = Support.TempDir();
        var data = Support.TempDir();
        var layer = LayerFiles.Open(Path.Combine(Path.GetDirectoryName(feed)!, "octopus-layer-1.0.zip"));
        // The layer is placed in a former home to set up a record that still names it as dshHome.
        Layer.Apply(layer, former, data, new List<string>(), new List<string>());
        // Writes state.json in the older form, with dshHome and skipDsh keys and no schema number.
        void Record(bool skipDsh) => File.WriteAllText(Path.Combine(data, "state.json"), Json.Write(new JsonObject
        {
            ["feed"] = new Uri(feed).AbsoluteUri, ["dshHome"] = former.Root, ["layer"] = "1.0", ["domain"] = "octopus.test",
            ["plugins"] = new List<object> { "@octopus/hello" }, ["skipDsh"] = skipDsh,
        }));
        // While Octopus's own app fails to install, the layer stays in the former host.
        Record(skipDsh: false);
        var broken = Support.MakeFeed();
        // Putting plain text in place of the installer makes the app install fail.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(broken)!, "Octopus-1.0.0-win-x64.exe"), "not the installer");
        // The update fails with code 1 and, as the assertions below require, leaves the former
        // home's plugins in place and records it as FormerHome.
        Assert.Equal(1, Support.Run(Support.TempDir(), "--update", "--quiet", "--feed", broken, "--home", home, "--data-dir", data, "--no-register").Code);
        Assert.True(Directory.Exists(former.PluginDir("@octopus/hello")));
        Assert.Equal(former.Root, State.Load(data)!.FormerHome);

        Record(skipDsh: true);
        // No --feed is passed; the feed comes from the record written just before.
        var result = Setup.Update(Options.Parse(new[] { "--update", "--quiet", "--home", home, "--data-dir", data, "--no-register" }), new Progress(_ => { }), CancellationToken.None);
        Assert.Equal(UpdateResult.Done, result);
        // The former home keeps an empty profile patch list and loses the layer's plugin.
        Assert.Equal("[]\n", File.ReadAllText(former.ProfilePatch));
        Assert.False(Directory.Exists(former.PluginDir("@octopus/hello")));
        Assert.Empty(Layer.Problems(layer, new OctopusHome(home)));
        var state = Json.ParseObject(File.ReadAllText(Path.Combine(data, "state.json")));
        // The migrated record drops both dshHome and formerHome and is marked schema 2.
        Assert.False(state.Has("dshHome") || state.Has("formerHome"));
        Assert.Equal(2.0, state["schema"]);
        Assert.Equal(("1.0", home), (state.Str("layer"), state.Str("home")));
        // The older skipDsh flag set to true comes through as skipApp true.
        Assert.Equal(true, state["skipApp"]);
    }
}
