/*
 * Keeps the bootstrapper's persistent record: a size-rotated text log shared by all its work, and
 * state.json, which says which feed, home, layer and plugins are installed in a data directory.
 * State reads its own schema-2 keys as well as the older ones but always writes schema 2, so a
 * single load and save migrates a record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Octopus.Setup;

internal static class Log
{
    private static readonly object Gate = new();
    private static string? path;
    public static string? PathName => path;
    public static bool Echo = true;

    public static void Open(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        try
        {
            // Once the log passes 1,000,000 bytes it becomes setup.log.1, replacing any older .1,
            // so at most two files are kept; a failed rotation is ignored and appending continues.
            if (File.Exists(file) && new FileInfo(file).Length > 1_000_000)
            {
                var old = file + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(file, old);
            }
        }
        catch (IOException) { }
        // Until Open runs, path is null and Write only echoes to the console.
        path = file;
    }

    public static void Info(string line) => Write("info", line);
    public static void Warn(string line) => Write("warn", line);
    public static void Error(Exception e) => Write("error", e is UserActionException ? e.Message : e.ToString());

    private static void Write(string level, string line)
    {
        var stamped = FormattableString.Invariant($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {level} {line}");
        // The lock keeps lines from threads of one process whole and in order; other processes are
        // handled by the retry below.
        lock (Gate)
        {
            if (Echo)
                try { Console.Out.WriteLine(stamped); }
                catch (IOException) { } // a closed stdout must not stop updating
            if (path is null) return;
            // Five tries 50 ms apart, about a quarter second in all; after that the line is
            // dropped from the file without an error.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try { File.AppendAllText(path, stamped + Environment.NewLine, new UTF8Encoding(false)); return; }
                catch (IOException) { Thread.Sleep(50); } // another setup may be mid-write
            }
        }
    }
}

/// <summary>What is installed here, remembered in one json file: the channel, the home, the exact
/// layer, and what was agreed for it.</summary>
internal sealed class State
{
    private static string PathIn(string dataDir) => Path.Combine(dataDir, "state.json");

    public static State? Load(string dataDir)
    {
        var path = PathIn(dataDir);
        // No file means nothing is installed: Update returns Done on null, and Install starts a
        // fresh State.
        if (!File.Exists(path)) return null;
        var o = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
        var s = new State { Feed = o.Str("feed"), Home = o.Str("home") };
        // The older key is read when the newer one is absent, and Save writes only the newer one,
        // so the record migrates on its first save.
        s.FormerHome = o.Str("formerHome") ?? o.Str("dshHome"); // schema 1 wrote updates into it
        s.Layer = o.Str("layer");
        s.Domain = o.Str("domain");
        s.Plugins = ((o["plugins"] as List<object>) ?? new()).Cast<string>().ToList();
        s.InstalledAt = o.Str("installedAt");
        s.UpdatedAt = o.Str("updatedAt");
        s.CheckedAt = o.Str("checkedAt");
        // Only a stored JSON true counts; an absent or other value reads as false, which matches
        // Save writing these flags only when set.
        s.AllowHttp = o["allowHttp"] is true;
        s.SkipApp = o["skipApp"] is true || o["skipDsh"] is true;
        return s;
    }

    public void Save(string dataDir)
    {
        var o = new JsonObject();
        o["schema"] = 2;
        o["feed"] = Feed;
        o["home"] = Home;
        if (FormerHome is not null) o["formerHome"] = FormerHome; // written into with consent, left out from then on
        o["layer"] = Layer;
        o["domain"] = Domain;
        o["plugins"] = Plugins.Cast<object>().ToList();
        o["installedAt"] = InstalledAt;
        o["updatedAt"] = UpdatedAt;
        o["checkedAt"] = CheckedAt;
        if (AllowHttp) o["allowHttp"] = true;
        if (SkipApp) o["skipApp"] = true;
        // The type is named in full because, inside State, the name Layer means the string field.
        Octopus.Setup.Layer.WriteAtomic(PathIn(dataDir), Json.Write(o));
    }

    public string? Feed;
    public string? Home;
    public string? FormerHome; // schema 1's DeepSeek Harness home
    /// <summary>
    /// The installed layer's version; Update compares the feed's version against it, reading null
    /// as 0.
    /// </summary>
    public string? Layer;
    public string? Domain;
    /// <summary>
    /// Package names from the last applied layer, passed back to Layer.Apply and Layer.Remove as
    /// the previously installed plugins.
    /// </summary>
    public List<string> Plugins = new();
    public string? InstalledAt;
    public string? UpdatedAt;
    public string? CheckedAt;
    public bool AllowHttp;
    public bool SkipApp;
}
