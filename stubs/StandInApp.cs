/*
 * STAND-IN for the Octopus desktop app and its installer, which can't be had here. Built as
 * Octopus-<version>-win-x64.exe it is the installer: run with /S for this user, it installs the
 * stand-in app (a copy of itself named Octopus.exe) under LocalAppData\Programs\Octopus and writes
 * the app's own uninstall entry under HKCU with the version taken from its file name. Started as
 * Octopus.exe it is the app: it adds the arguments it got to launches.log in its folder and exits.
 * Octopus.exe --uninstall removes the entry and the folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

static class StandInApp
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Octopus";

    static int Main(string[] args)
    {
        var self = Assembly.GetEntryAssembly().Location;
        var name = Path.GetFileName(self);
        var version = Regex.Match(name, @"^Octopus-(.+)-win-x64\.exe$", RegexOptions.IgnoreCase);
        if (version.Success) return Install(self, version.Groups[1].Value);
        var folder = Path.GetDirectoryName(self);
        if (Array.IndexOf(args, "--uninstall") >= 0)
        {
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            Directory.Delete(folder, true);
            return 0;
        }
        File.AppendAllText(Path.Combine(folder, "launches.log"), string.Join(" ", args) + Environment.NewLine);
        return 0;
    }

    static int Install(string self, string version)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Octopus");
        Directory.CreateDirectory(folder);
        var exe = Path.Combine(folder, "Octopus.exe");
        File.Copy(self, exe, true);
        using (var key = Registry.CurrentUser.CreateSubKey(Key))
        {
            key.SetValue("DisplayName", "Octopus");
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", "Octopus");
            key.SetValue("InstallLocation", folder);
            key.SetValue("DisplayIcon", exe);
            key.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall /S");
        }
        return 0;
    }
}
