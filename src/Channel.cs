/*
 * The feed: one JSON file, on a web server or on disk, that names the domain it serves and the
 * app, the layer and optionally the bootstrapper that it offers, each with its size and SHA-256.
 * Net fetches what the feed names into place, checked against those, or not at all.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Octopus.Setup;

/// <summary>One file the feed offers.</summary>
internal class Release
{
    public string Version = "";
    public string Url = "";
    public long Size;
    public string Sha256 = "";
}

/// <summary>The app's entry, and who signs its installer when the feed says.</summary>
internal sealed class AppRelease : Release
{
    public string? Signer;
}

internal sealed class Channel
{
    public Uri Source = null!;
    public string Domain = "";
    public AppRelease App = null!;
    public Release Layer = null!;
    public Release? Setup;

    /// <summary>Reads the feed from an http(s) or file: URL, or a local path.</summary>
    public static Channel Load(string feed, bool allowHttp, CancellationToken cancel)
    {
        var source = Uri.TryCreate(feed, UriKind.Absolute, out var uri) && uri.Scheme != Uri.UriSchemeFile ? uri
            : new Uri(Path.GetFullPath(uri?.IsFile == true ? uri.LocalPath : feed));
        Refuse(source, allowHttp);
        JsonObject o;
        using (var stream = Net.Open(source, cancel, out _))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            try { o = Json.ParseObject(reader.ReadToEnd()); }
            catch (FormatException e) { throw new InvalidDataException("the feed " + source + " is not valid JSON: " + e.Message); }
        }
        var channel = new Channel { Source = source, Domain = Required(o, "domain", "") };
        channel.App = Entry(new AppRelease(), o, "app", channel, allowHttp);
        channel.App.Signer = o.Obj("app")!.Str("signer");
        channel.Layer = Entry(new Release(), o, "layer", channel, allowHttp);
        if (o.Has("setup")) channel.Setup = Entry(new Release(), o, "setup", channel, allowHttp);
        return channel;
    }

    private static T Entry<T>(T entry, JsonObject feed, string name, Channel channel, bool allowHttp) where T : Release
    {
        var o = feed.Obj(name) ?? throw new InvalidDataException("the feed " + channel.Source + " has no " + name);
        entry.Version = Required(o, "version", name + ".");
        var url = new Uri(channel.Source, Required(o, "url", name + "."));
        Refuse(url, allowHttp);
        entry.Url = url.AbsoluteUri;
        entry.Size = o["size"] is double ? o.Long("size") : throw new InvalidDataException("the feed has no " + name + ".size");
        entry.Sha256 = Required(o, "sha256", name + ".").ToLowerInvariant();
        return entry;
    }

    private static string Required(JsonObject o, string key, string prefix) =>
        o.Str(key) is { Length: > 0 } s ? s : throw new InvalidDataException("the feed has no " + prefix + key);

    private static void Refuse(Uri uri, bool allowHttp)
    {
        if (uri.Scheme == Uri.UriSchemeHttp && !allowHttp)
            throw new InvalidDataException(uri + " is plain http: pass --allow-http to use it");
    }
}

internal static class Net
{
    /// <summary>Puts the entry's file at the path: a file already there with the entry's size and
    /// hash is kept, anything else is downloaded beside it as .partial, checked, then moved in.</summary>
    public static void Download(string url, string file, Release entry, Progress progress, CancellationToken cancel)
    {
        if (File.Exists(file) && new FileInfo(file).Length == entry.Size && Hash.Sha256File(file) == entry.Sha256) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var partial = file + ".partial";
        using (var input = Open(new Uri(url), cancel, out var length))
        using (var output = File.Create(partial))
        {
            var total = entry.Size > 0 ? entry.Size : length;
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
                done += read;
                if (total > 0) progress.Fraction(Math.Min(1.0, (double)done / total));
            }
        }
        cancel.ThrowIfCancellationRequested();
        var size = new FileInfo(partial).Length;
        var sha = Hash.Sha256File(partial);
        if (size != entry.Size || sha != entry.Sha256)
        {
            File.Delete(partial);
            throw new InvalidDataException(url + " does not match the feed: " + size + " bytes, SHA-256 " + sha
                + ", where the feed says " + entry.Size + " bytes, SHA-256 " + entry.Sha256);
        }
        if (File.Exists(file)) File.Delete(file);
        File.Move(partial, file);
    }

    /// <summary>The response stream of an http(s) or file: URL; a cancel aborts the request.</summary>
    public static Stream Open(Uri uri, CancellationToken cancel, out long length)
    {
        cancel.ThrowIfCancellationRequested();
        var request = WebRequest.Create(uri);
        using (cancel.Register(request.Abort))
        {
            try
            {
                var response = request.GetResponse();
                length = response.ContentLength;
                return response.GetResponseStream();
            }
            catch (WebException) when (cancel.IsCancellationRequested) { throw new OperationCanceledException(cancel); }
        }
    }

    /// <summary>A size for a person: "30 MB", "512 KB".</summary>
    public static string Format(long bytes) =>
        bytes >= 1 << 20 ? Math.Round(bytes / 1048576.0) + " MB" : Math.Max(1, (bytes + 1023) / 1024) + " KB";
}
