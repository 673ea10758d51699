/*
 * SHA-256 digests in the lowercase hex form that the feed and staged.json use, and a short digest
 * for names such as the data folder's mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Setup;

internal static class Hash
{
    public static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(data));
    }

    public static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return Hex(sha.ComputeHash(stream));
    }

    /// <summary>The first 16 hex digits of the text's SHA-256.</summary>
    public static string Short(string text) => Sha256(Encoding.UTF8.GetBytes(text)).Substring(0, 16);

    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
}
