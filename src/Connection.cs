/*
 * Whether the network connection is metered, so that a background prepare leaves the download for
 * later. The person's --metered answer wins; otherwise Windows is asked through its runtime's
 * connection profile, found by name so that no Windows metadata is needed to build. Where that
 * isn't there (an older Windows, or Mono), the connection counts as not metered.
 */
using System;

namespace Octopus.Setup;

internal static class Connection
{
    public static bool IsMetered(Options options) => options.Metered ?? SystemSaysMetered();

    private static bool SystemSaysMetered()
    {
        try
        {
            var info = Type.GetType("Windows.Networking.Connectivity.NetworkInformation, Windows, ContentType=WindowsRuntime");
            var profile = info?.GetMethod("GetInternetConnectionProfile")?.Invoke(null, null);
            var cost = profile?.GetType().GetMethod("GetConnectionCost")?.Invoke(profile, null);
            if (cost is null) return false;
            // NetworkCostType: Unknown 0, Unrestricted 1, Fixed 2, Variable 3.
            var type = Convert.ToInt32(cost.GetType().GetProperty("NetworkCostType")!.GetValue(cost));
            var roaming = cost.GetType().GetProperty("Roaming")!.GetValue(cost) is true;
            return roaming || type == 2 || type == 3;
        }
        catch (Exception e) when (e is TypeLoadException || e is System.Reflection.TargetInvocationException || e is System.IO.FileNotFoundException)
        {
            return false;
        }
    }
}
