// Helpers: a fresh folder, a feed from stubs/make-feed.sh, the program run as a user runs it (mono,
// with its own HOME so that its registry, data folder and app stay in the test's folder), and a
// window driven by its buttons.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Octopus.Setup.Tests;

internal static class Support
{
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OctopusSetup.exe");

    private static string FindRepo(string dir) =>
        File.Exists(Path.Combine(dir, "stubs", "make-feed.sh")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "octopus-tests", Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The data folder of a run whose HOME is home, under Mono.</summary>
    public static string DataDir(string home) => Path.Combine(home, ".local", "share", "Octopus");

    public static string AppDir(string home) => Path.Combine(home, ".local", "share", "Programs", "Octopus");

    public static string MakeFeed(string app = "1.0.0", string layer = "1.0", string? setup = null)
    {
        var dir = TempDir();
        var env = new Dictionary<string, string>();
        if (setup is not null) { env["SETUP_EXE"] = Exe; env["SETUP_VERSION"] = setup; }
        var (code, _, err) = Start("bash", new[] { Path.Combine(Repo, "stubs", "make-feed.sh"), dir, app, layer }, env);
        Assert.True(code == 0, err);
        return Path.Combine(dir, "feed.json");
    }

    /// <summary>The stand-in app as an Octopus.exe of its own, outside any install.</summary>
    public static string StandInApp()
    {
        MakeFeed(); // builds stubs/build/StandInApp.exe
        var app = Path.Combine(TempDir(), "Octopus.exe");
        File.Copy(Path.Combine(Repo, "stubs", "build", "StandInApp.exe"), app);
        return app;
    }

    /// <summary>mono OctopusSetup.exe ARGS, with HOME set and the stubs on PATH.</summary>
    public static (int Code, string Out, string Err) Run(string home, params string[] args) => RunExe(Exe, home, args);

    public static (int Code, string Out, string Err) RunExe(string exe, string home, params string[] args) =>
        Start("mono", new[] { exe }.Concat(args).ToArray(), new Dictionary<string, string>
        {
            ["HOME"] = home,
            ["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"),
        });

    public static (int Code, string Out, string Err) Start(string file, string[] args, Dictionary<string, string> env)
    {
        var start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.EnvironmentVariables.Remove("OCTOPUS_HOME");
        foreach (var pair in env) start.EnvironmentVariables[pair.Key] = pair.Value;
        using var process = Process.Start(start)!;
        var err = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), file + " did not end");
        return (process.ExitCode, output, err.Result);
    }

    /// <summary>A quiet install of the feed into HOME, the app left closed.</summary>
    public static string Install(string home, string feed)
    {
        var (code, _, err) = Run(home, "--quiet", "--feed", feed, "--no-launch");
        Assert.True(code == 0, err);
        return DataDir(home);
    }

    public static JsonObject Check(string home, string? feed = null)
    {
        var (_, output, _) = feed is null ? Run(home, "--check") : Run(home, "--check", "--feed", feed);
        return Json.ParseObject(output.Trim());
    }

    /// <summary>Waits until the condition holds, for a few seconds at most.</summary>
    public static bool Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++) Thread.Sleep(200);
        return condition();
    }

    /// <summary>A native process named Octopus, as the app's open window is seen.</summary>
    public static Process OpenApp()
    {
        var exe = Path.Combine(TempDir(), "Octopus");
        File.Copy("/bin/sleep", exe);
        Start("chmod", new[] { "+x", exe }, new Dictionary<string, string>());
        return Process.Start(exe, "60")!;
    }

    // Mono's Windows Forms posts every await back to the first thread that made a control, so all
    // windows of the test run share one thread.
    private static readonly BlockingCollection<Action> UiWork = StartUi();

    private static BlockingCollection<Action> StartUi()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    public static void OnUiThread(Action work)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() => { try { work(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the window did not close");
        if (error is not null) throw error;
    }

    /// <summary>Shows the window and presses the buttons named, in turn, each once no work runs
    /// (every button shown is enabled); gives up after a minute.</summary>
    public static void Drive(Func<Form> make, params string[] presses) => OnUiThread(() =>
    {
        var form = make();
        var next = 0;
        var deadline = DateTime.UtcNow.AddMinutes(1);
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            if (DateTime.UtcNow > deadline) { timer.Stop(); Application.ExitThread(); return; }
            var shown = form.Controls.OfType<Button>().Where(b => b.Visible).ToList();
            var button = next < presses.Length && shown.All(b => b.Enabled) ? shown.FirstOrDefault(b => b.Text == presses[next]) : null;
            if (button is null) return;
            next++;
            button.PerformClick();
        };
        form.Shown += (_, _) => timer.Start();
        Application.Run(form);
    });
}
