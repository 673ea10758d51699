/*
 * Version order: Versions for the layer's and the bootstrapper's dot-separated numbers, SemVer for
 * the app's semantic versions. Both return a negative number, zero or a positive number.
 */
using System;
using System.Linq;

namespace Octopus.Setup;

internal static class Versions
{
    /// <summary>Part by part as numbers; a missing part is 0, so "2" equals "2.0".</summary>
    public static int Compare(string a, string b)
    {
        var x = a.Split('.'); var y = b.Split('.');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = Part(x, i).CompareTo(Part(y, i));
            if (c != 0) return c;
        }
        return 0;
    }

    private static long Part(string[] parts, int i) => i < parts.Length ? long.Parse(parts[i]) : 0;
}

internal static class SemVer
{
    /// <summary>major.minor.patch first; then a pre-release comes before its release, and
    /// pre-releases compare identifier by identifier. Build metadata after '+' is ignored.</summary>
    public static int Compare(string a, string b)
    {
        var (coreA, preA) = Split(a);
        var (coreB, preB) = Split(b);
        var c = Versions.Compare(coreA, coreB);
        if (c != 0 || preA == preB) return c;
        if (preA is null) return 1;
        if (preB is null) return -1;
        var x = preA.Split('.'); var y = preB.Split('.');
        for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            var numX = long.TryParse(x[i], out var nx); var numY = long.TryParse(y[i], out var ny);
            // Numeric identifiers compare as numbers and come before alphanumeric ones.
            c = numX && numY ? nx.CompareTo(ny) : numX ? -1 : numY ? 1 : string.CompareOrdinal(x[i], y[i]);
            if (c != 0) return c;
        }
        return x.Length.CompareTo(y.Length);
    }

    private static (string Core, string? Pre) Split(string version)
    {
        var v = version.Split('+')[0];
        var dash = v.IndexOf('-');
        return dash < 0 ? (v, null) : (v.Substring(0, dash), v.Substring(dash + 1));
    }
}
