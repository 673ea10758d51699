// The rules the jobs rest on: version order, JSON, the feed and its downloads, the layer in the
// home, the installer's signature, and the lock on a data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Octopus.Setup.Tests;

/// <summary>
/// These tests call the program's classes directly in-process, without starting it as a separate
/// process. Feeds, downloads and the layer use local files and file URIs, and the stub layer zip
/// comes from the folder built by Support.MakeFeed. Failures are checked by the exception type and
/// by the words of its message. Only the signature test starts an outside tool, osslsigncode, to
/// sign with a second certificate.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// A Progress that discards every message, for calls whose progress does not matter.
    /// </summary>
    private static readonly Progress Quiet = new(_ => { });

    [Fact]
    public void Versions_compare_numbers_part_by_part_and_semantic_versions_by_release()
    {
        // Versions compares each part as a number: 10 > 9, so 2.10 is after 2.9.
        Assert.True(Versions.Compare("2.10", "2.9") > 0);
        // A missing part counts as equal to a zero part, so 2 and 2.0 compare equal.
        Assert.Equal(0, Versions.Compare("2", "2.0"));
        Assert.True(Versions.Compare("1.9.9", "2") < 0);
        Assert.True(SemVer.Compare("1.10.0", "1.9.0") > 0);
        // A pre-release sorts before its release, in both orders of the arguments.
        Assert.True(SemVer.Compare("1.4.0-beta.1", "1.4.0") < 0);
        Assert.True(SemVer.Compare("1.4.0", "1.4.0-beta.1") > 0);
        // Numeric pre-release parts compare as numbers, so alpha.2 comes before alpha.10.
        Assert.True(SemVer.Compare("1.4.0-alpha.2", "1.4.0-alpha.10") < 0);
        // A shorter pre-release comes before a longer one that it starts.
        Assert.True(SemVer.Compare("1.4.0-alpha", "1.4.0-alpha.1") < 0);
        // A numeric identifier sorts before an alphanumeric one.
        Assert.True(SemVer.Compare("1.4.0-9", "1.4.0-alpha") < 0);
        // Build metadata after + is ignored in the comparison.
        Assert.Equal(0, SemVer.Compare("1.4.0+build.5", "1.4.0"));
    }

    [Fact]
    public void Json_reads_back_what_it_writes()
    {
        const string text = "{\"s\":\"a \\\"q\\\" \\\\ \\n \\u00e9\",\"n\":-1.5,\"i\":42,\"t\":true,\"f\":false,\"z\":null,\"l\":[1,\"x\",[],{}],\"o\":{\"k\":{\"deep\":1E3}}}";
        var o = Json.ParseObject(text);
        Assert.Equal("a \"q\" \\ \n é", o.Str("s"));
        Assert.Equal(-1.5, o["n"]);
        Assert.Equal(42L, o.Long("i"));
        Assert.Equal(1000.0, o.Obj("o")!.Obj("k")!["deep"]);
        // Keys keep the order in which they appeared in the text.
        Assert.Equal(new[] { "s", "n", "i", "t", "f", "z", "l", "o" }, o.Keys);
        var written = Json.Write(o);
        // The writer puts everything on one line.
        Assert.DoesNotContain("\n", written);
        // Writing the parsed output again gives the same text.
        Assert.Equal(written, Json.Write(Json.ParseObject(written)));
        var made = new JsonObject { ["int"] = 3, ["long"] = 5_000_000_000L, ["list"] = new List<object> { "a", 1 } };
        // int and long values are written as whole numbers without a decimal point.
        Assert.Equal("{\"int\":3,\"long\":5000000000,\"list\":[\"a\",1]}", Json.Write(made));
    }

    [Theory]
    [InlineData("")]
    [InlineData("{\"a\":1")]
    [InlineData("{\"a\" 1}")]
    [InlineData("{\"a\":}")]
    [InlineData("{\"a\":\"open}")]
    [InlineData("{\"a\":\"\\q\"}")]
    [InlineData("{'a':1}")]
    [InlineData("{\"a\":1} x")]
    [InlineData("[1,2]")]
    [InlineData("{\"a\":tru}")]
    public void Json_refuses_malformed_text(string text)
    {
        // Every malformed case must raise FormatException, including a top-level array, trailing
        // text and single quotes.
        Assert.Throws<FormatException>(() => Json.ParseObject(text));
    }

    [Fact]
    public void Feed_over_plain_http_is_refused_without_allow_http_and_missing_fields_are_named()
    {
        // A plain http feed URL is refused, and the message names --allow-http.
        var e = Assert.Throws<InvalidDataException>(() => Channel.Load("http://127.0.0.1:9/feed.json", false, CancellationToken.None));
        Assert.Contains("--allow-http", e.Message);

        var dir = Support.TempDir();
        var feed = Path.Combine(dir, "feed.json");
        File.WriteAllText(feed, "{\"domain\":\"d\",\"app\":{\"version\":\"1.0.0\",\"url\":\"a.exe\",\"size\":1,\"sha256\":\"ab\"}," +
            "\"layer\":{\"version\":\"1\",\"url\":\"http://127.0.0.1:9/l.zip\",\"size\":1,\"sha256\":\"cd\"}}");
        Assert.Contains("--allow-http", Assert.Throws<InvalidDataException>(() => Channel.Load(feed, false, CancellationToken.None)).Message);
        // With http allowed the feed loads; the relative app URL is resolved against the feed's
        // folder.
        var channel = Channel.Load(feed, true, CancellationToken.None);
        Assert.Equal(new Uri(Path.Combine(dir, "a.exe")).AbsoluteUri, channel.App.Url);
        // A feed with no setup entry gives a null Setup.
        Assert.Null(channel.Setup);

        File.WriteAllText(feed, "{\"domain\":\"d\",\"app\":{\"version\":\"1.0.0\",\"url\":\"a.exe\",\"size\":1,\"sha256\":\"ab\"},\"layer\":{\"version\":\"1\",\"url\":\"l.zip\",\"size\":1}}");
        // A missing field is named by its dotted path, here layer.sha256.
        Assert.Contains("layer.sha256", Assert.Throws<InvalidDataException>(() => Channel.Load(feed, false, CancellationToken.None)).Message);
    }

    [Fact]
    public void Download_that_does_not_match_the_feed_is_refused_and_leaves_no_file()
    {
        var dir = Support.TempDir();
        var source = Path.Combine(dir, "source.bin");
        File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
        var target = Path.Combine(dir, "cache", "target.bin");
        // The expected hash is of other bytes, so the three downloaded bytes fail the check.
        var entry = new Release { Size = 3, Sha256 = Hash.Sha256(new byte[] { 9, 9, 9 }) };
        Assert.Throws<InvalidDataException>(() => Net.Download(new Uri(source).AbsoluteUri, target, entry, Quiet, CancellationToken.None));
        // The failed download leaves nothing in the target folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "cache")));
    }

    [Fact]
    public void Download_keeps_a_file_already_in_place_and_fetches_a_changed_one_again()
    {
        var dir = Support.TempDir();
        var source = Path.Combine(dir, "source.bin");
        var target = Path.Combine(dir, "target.bin");
        File.WriteAllBytes(target, new byte[] { 1, 2, 3 });
        // The target already holds the expected bytes, so Download must keep it.
        var entry = new Release { Size = 3, Sha256 = Hash.Sha256File(target) };
        var fractions = new List<double?>();
        Net.Download(new Uri(source).AbsoluteUri, target, entry, new Progress(_ => { }, fractions.Add), CancellationToken.None);
        Assert.Empty(fractions); // the source does not even exist: nothing was fetched

        File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
        // The target keeps the right size but different bytes, so its hash fails and the file is
        // fetched again.
        File.WriteAllBytes(target, new byte[] { 7, 7, 7 });
        Net.Download(new Uri(source).AbsoluteUri, target, entry, new Progress(_ => { }, fractions.Add), CancellationToken.None);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
        // The last progress fraction reported is 1.0.
        Assert.Equal(1.0, fractions.Last());
    }

    private static LayerFiles StubLayer() =>
        LayerFiles.Open(Path.Combine(Path.GetDirectoryName(Support.MakeFeed())!, "octopus-layer-1.0.zip"));

    [Fact]
    public void Layer_applied_into_an_empty_home_is_whole_and_hand_changes_are_found()
    {
        var layer = StubLayer();
        var home = new OctopusHome(Support.TempDir());
        var data = Support.TempDir();
        var notes = new List<string>();
        Layer.Apply(layer, home, data, new List<string>(), notes);
        // No problems and no notes after applying into an empty home.
        Assert.Empty(Layer.Problems(layer, home));
        Assert.Empty(notes);
        Assert.True(File.Exists(Path.Combine(home.PluginDir("@octopus/hello"), "lib", "index.js")));
        // The plugin is added to package.json as a file: dependency pointing at its node_modules
        // folder.
        Assert.Contains("\"@octopus/hello\":\"file:./node_modules/@octopus/hello\"", File.ReadAllText(home.PackageJson));

        File.AppendAllText(Path.Combine(home.PluginDir("@octopus/hello"), "lib", "index.js"), "// mine");
        // Replacing the profile patch drops the layer's block, which is reported as one problem.
        File.WriteAllText(home.ProfilePatch, "- id: mine\n");
        var problems = Layer.Problems(layer, home);
        // Exactly two problems are found: the changed plugin file and the missing block.
        Assert.Equal(2, problems.Count);
        Assert.Contains(problems, p => p.Contains(home.ProfilePatch + " has no Octopus block"));
        Assert.Contains(problems, p => p.Contains("@octopus/hello is missing or changed"));

        // With @octopus/hello named in the list, Apply restores the plugin and the block, and
        // keeps the person's row first.
        Layer.Apply(layer, home, data, new List<string> { "@octopus/hello" }, notes);
        Assert.Empty(Layer.Problems(layer, home));
        Assert.StartsWith("- id: mine\n", File.ReadAllText(home.ProfilePatch));
    }

    [Fact]
    public void Layer_removal_leaves_the_persons_own_rows_and_packages()
    {
        var layer = StubLayer();
        var home = new OctopusHome(Support.TempDir());
        var data = Support.TempDir();
        Directory.CreateDirectory(home.Profile);
        File.WriteAllText(home.HomePatch, "- id: mine\n  value: 1\n");
        // The person's own dependency and bundle are there before the layer is applied.
        File.WriteAllText(home.PackageJson, "{\"name\":\"octopus-profile-desktop\",\"dependencies\":{\"left-pad\":\"1.0.0\"},\"dsh\":{\"profile\":{\"bundles\":[\"left-pad\"]}}}");
        Layer.Apply(layer, home, data, new List<string>(), new List<string>());
        // Remove is given every package the layer brought.
        Layer.Remove(home, data, layer.Plugins.Select(p => p.Package).ToList());

        Assert.Equal("- id: mine\n  value: 1\n", File.ReadAllText(home.HomePatch));
        // The profile patch is left as an empty list, and AGENTS.md is removed.
        Assert.Equal("[]\n", File.ReadAllText(home.ProfilePatch));
        Assert.False(File.Exists(home.Agents));
        Assert.False(Directory.Exists(home.PluginDir("@octopus/hello")));
        var package = Json.ParseObject(File.ReadAllText(home.PackageJson));
        // Only the person's left-pad stays in dependencies and bundles.
        Assert.Equal(new[] { "left-pad" }, package.Obj("dependencies")!.Keys);
        Assert.Equal(new object[] { "left-pad" }, (List<object>)package.Obj("dsh")!.Obj("profile")!["bundles"]);
        // The layer's copy kept in the data folder under base is removed as well.
        Assert.False(Directory.Exists(Path.Combine(data, "base")));
    }

    [Fact]
    public void Key_row_update_with_flow_style_headers_takes_the_members_sign_in_into_its_braces()
    {
        // The key row names the api entry whose request block holds the person's sign-in after
        // url.
        var keyRows = new List<KeyRow> { new() { Id = "api", Under = "request", After = "url" } };
        const string written = "- id: api\n  request:\n    url: v1\n";
        // The first merge writes version 1.0; the person then adds an Authorization header below
        // url.
        var signedIn = PatchBlock.MergeYaml(null, written, null, "1.0", keyRows, new List<string>())
            .Replace("    url: v1\n", "    url: v1\n    headers:\n      Authorization: Bearer mine\n");
        foreach (var headers in new[] { "{Content-Type: json}", "{Content-Type: json, Authorization: none}" })
        {
            // The new layer writes headers in flow style; the merge must carry the person's
            // Authorization into those braces, replacing the layer's own value in the second case.
            var merged = PatchBlock.MergeYaml(signedIn, "- id: api\n  request:\n    url: v2\n    headers: " + headers + "\n", written, "1.1", keyRows, new List<string>());
            // The merged headers list Authorization first, and the layer block ends right after
            // them.
            Assert.Contains("\n    url: v2\n    headers: {Authorization: Bearer mine, Content-Type: json}\n# <<< Octopus layer\n", merged);
        }
    }

    [Fact]
    public void Signature_of_the_installer_is_valid_and_an_altered_or_foreign_one_is_refused()
    {
        var installer = Path.Combine(Path.GetDirectoryName(Support.MakeFeed())!, "Octopus-1.0.0-win-x64.exe");
        App.VerifySignature(installer, "Octopus Test Signing");
        Assert.Contains("signed by Octopus Test Signing, not Someone", Assert.Throws<InvalidDataException>(() => App.VerifySignature(installer, "Someone")).Message);

        var altered = installer + ".altered.exe";
        var bytes = File.ReadAllBytes(installer);
        // Flipping one bit of the signed file makes its contents no longer match its signature.
        bytes[0x200] ^= 1;
        File.WriteAllBytes(altered, bytes);
        Assert.Contains("changed after it was signed", Assert.Throws<InvalidDataException>(() => App.VerifySignature(altered, "Octopus Test Signing")).Message);

        var foreign = installer + ".other.exe";
        var cert = Path.Combine(Support.Repo, "stubs", "cert");
        var (code, _, err) = Support.Start("osslsigncode", new[] { "sign", "-certs", Path.Combine(cert, "other.pem"), "-key", Path.Combine(cert, "other.key"),
            "-h", "sha256", "-in", Path.Combine(Support.Repo, "stubs", "build", "StandInApp.exe"), "-out", foreign }, new Dictionary<string, string>());
        Assert.True(code == 0, err);
        Assert.Contains("signed by Other Test Signing", Assert.Throws<InvalidDataException>(() => App.VerifySignature(foreign, "Octopus Test Signing")).Message);
        Assert.Contains("not signed", Assert.Throws<InvalidDataException>(() => App.VerifySignature(Path.Combine(Support.Repo, "stubs", "build", "StandInApp.exe"), "Octopus Test Signing")).Message);
    }

    // Job 14: one instance per data folder. Named mutexes are per process under Mono, so the
    // second instance is a second thread here.
    [Fact]
    public void Second_run_on_a_data_folder_reports_busy_or_waits_for_the_first()
    {
        var data = Support.TempDir();
        using var holding = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The first thread holds the data folder's lock until release is set.
        var first = new Thread(() => Program.Locked(data, TimeSpan.Zero, () => { holding.Set(); release.Wait(); }));
        first.Start();
        holding.Wait();
        var ran = false;
        // With a zero timeout the second call returns false at once and does not run its action.
        Assert.False(Program.Locked(data, TimeSpan.Zero, () => ran = true));
        Assert.False(ran);
        // A different data folder has its own lock.
        Assert.True(Program.Locked(Support.TempDir(), TimeSpan.Zero, () => { }));
        var second = new Thread(() => ran = Program.Locked(data, TimeSpan.FromSeconds(10), () => { }));
        second.Start();
        // The pause lets the second thread start waiting before the first lets go.
        Thread.Sleep(300);
        release.Set();
        second.Join();
        first.Join();
        // Within its ten-second wait, the second thread gets the lock after the first lets go.
        Assert.True(ran);
    }
}
