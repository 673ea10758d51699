/*
 * The Octopus desktop app on this machine: found through its own uninstall entry under HKCU,
 * installed by running its installer silently for this user, opened, and uninstalled. The
 * installer's Authenticode signature is checked here, by reading the PKCS#7 out of the program's
 * certificate table and comparing the digest it signs with the program's own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace Octopus.Setup;

/// <summary>The installed app: its version, its folder and its exe.</summary>
internal sealed class AppInstall
{
    public string Version = "";
    public string Location = "";
    public string Exe = "";
}

internal static class App
{
    /// <summary>The app's own uninstall entry, which its installer writes; Setup.Register writes
    /// OctopusDesktop beside it.</summary>
    private const string AppKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Octopus";
    private const string ExeName = "Octopus.exe";
    // The window and the command line are both named Octopus; the former host's window and its
    // command line have names of their own.
    private static readonly string[] AppProcesses = { "Octopus" };
    private static readonly string[] FormerHostProcesses = { "DeepSeek Harness", "dsh" };

    public static AppInstall? Find()
    {
        using var key = Registry.CurrentUser.OpenSubKey(AppKey);
        if (key?.GetValue("DisplayVersion") is not string version || key.GetValue("InstallLocation") is not string location) return null;
        return new AppInstall { Version = version, Location = location, Exe = Path.Combine(location, ExeName) };
    }

    public static bool IsRunning() => Running(AppProcesses);

    public static bool FormerHostIsRunning() => Running(FormerHostProcesses);

    private static bool Running(string[] names)
    {
        var processes = Process.GetProcesses();
        try { return processes.Any(p => names.Contains(NameOf(p), StringComparer.OrdinalIgnoreCase)); }
        finally { foreach (var p in processes) p.Dispose(); }
    }

    private static string NameOf(Process process)
    {
        try { return process.ProcessName; }
        catch (InvalidOperationException) { return ""; } // it has just ended
    }

    /// <summary>Runs the installer silently for this user and waits; a failing run throws.</summary>
    public static void RunInstaller(string file, string? signer, bool upgrade)
    {
        if (signer is not null) VerifySignature(file, signer);
        Run(file, "/S /currentuser" + (upgrade ? " --updated" : ""), "the Octopus installer");
    }

    /// <summary>Marks the app's own entry as a system component, so Settings shows only ours.</summary>
    public static void HideFromApps()
    {
        using var key = Registry.CurrentUser.OpenSubKey(AppKey, writable: true);
        key?.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
    }

    public static void Launch(AppInstall app) => Launch(app, null);

    public static void Launch(AppInstall app, string? flag) => LaunchStandIn(app.Exe, flag);

    /// <summary>Starts the exe with the flag and does not wait for it.</summary>
    public static void LaunchStandIn(string exe, string? flag)
    {
        var start = new ProcessStartInfo(exe, flag ?? "") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        Process.Start(start)?.Dispose();
    }

    /// <summary>Runs the entry's quiet uninstall command and waits for it.</summary>
    public static void Uninstall(AppInstall app)
    {
        string? command;
        using (var key = Registry.CurrentUser.OpenSubKey(AppKey)) command = key?.GetValue("QuietUninstallString") as string;
        if (string.IsNullOrEmpty(command)) throw new InvalidOperationException("the Octopus app " + app.Version + " has no quiet uninstall command");
        // "C:\path\Uninstall Octopus.exe" /S: the program is quoted when it holds a space.
        var quoted = command!.StartsWith("\"");
        var end = quoted ? command.IndexOf('"', 1) : command.IndexOf(' ');
        if (end < 0) end = command.Length;
        var exe = command.Substring(quoted ? 1 : 0, end - (quoted ? 1 : 0));
        Run(exe, command.Substring(Math.Min(command.Length, end + 1)).Trim(), "the Octopus uninstaller");
    }

    private static void Run(string exe, string args, string what)
    {
        using var process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new InvalidOperationException(what + " did not start");
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(what + " ended with exit code " + process.ExitCode);
    }

    // ------------------------------------------------------------- signature

    /// <summary>Throws with the reason unless the file carries a valid Authenticode signature
    /// over its own contents, by a trusted certificate named signer.</summary>
    public static void VerifySignature(string file, string signer)
    {
        var bytes = File.ReadAllBytes(file);
        string Fail(string why) => throw new InvalidDataException(file + ": " + why);
        if (bytes.Length < 0x40 || bytes[0] != 'M' || bytes[1] != 'Z') Fail("not a Windows program");
        var pe = BitConverter.ToInt32(bytes, 0x3C);
        if (pe < 0 || pe + 0x100 > bytes.Length || BitConverter.ToUInt32(bytes, pe) != 0x4550) Fail("not a Windows program");
        var optional = pe + 24;
        var checksum = optional + 64;
        // The data directories follow the optional header's fixed part, which PE32+ makes longer;
        // the certificate table is the fifth.
        var certEntry = optional + (BitConverter.ToUInt16(bytes, optional) == 0x20b ? 112 : 96) + 4 * 8;
        var table = BitConverter.ToInt32(bytes, certEntry);
        var tableSize = BitConverter.ToInt32(bytes, certEntry + 4);
        if (tableSize == 0) Fail("it is not signed");
        if (table < certEntry || tableSize < 8 || (long)table + tableSize > bytes.Length) Fail("its certificate table is damaged");
        // WIN_CERTIFICATE: length, revision, type (2 is PKCS#7 signed data), then the signature.
        var length = BitConverter.ToInt32(bytes, table);
        if (BitConverter.ToUInt16(bytes, table + 6) != 2 || length < 8 || length > tableSize) Fail("its signature is not Authenticode");
        var cms = new SignedCms();
        try
        {
            cms.Decode(bytes.Skip(table + 8).Take(length - 8).ToArray());
            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException e) { Fail("its signature does not verify (" + e.Message + ")"); }

        // The signed content, SpcIndirectDataContent, ends with the DigestInfo: the hash algorithm
        // and the digest of the file without its checksum, its certificate entry and its table.
        var content = cms.ContentInfo.Content;
        var at = 0;
        var (_, indirect, _) = Der.Read(content, ref at);
        var inner = indirect;
        Der.Read(content, ref inner);                       // the data: skipped
        var (_, digestInfo, _) = Der.Read(content, ref inner);
        var cursor = digestInfo;
        var (_, algorithm, _) = Der.Read(content, ref cursor);
        var (tag, oid, oidLength) = Der.Read(content, ref algorithm);
        var (_, digest, digestLength) = Der.Read(content, ref cursor);
        if (tag != 6) Fail("its signature names no digest algorithm");
        using var hash = Der.Oid(content, oid, oidLength) switch
        {
            "1.3.14.3.2.26" => (HashAlgorithm)SHA1.Create(),
            "2.16.840.1.101.3.4.2.1" => SHA256.Create(),
            "2.16.840.1.101.3.4.2.2" => SHA384.Create(),
            "2.16.840.1.101.3.4.2.3" => SHA512.Create(),
            var other => throw new InvalidDataException(file + ": its signature uses an unknown digest " + other),
        };
        foreach (var (from, to) in new[] { (0, checksum), (checksum + 4, certEntry), (certEntry + 8, table), (table + tableSize, bytes.Length) })
            hash.TransformBlock(bytes, from, to - from, null, 0);
        hash.TransformFinalBlock(bytes, 0, 0);
        if (!hash.Hash.SequenceEqual(content.Skip(digest).Take(digestLength))) Fail("it was changed after it was signed");

        var certificate = cms.SignerInfos[0].Certificate;
        if (certificate is null) Fail("its signature carries no certificate");
        using var chain = new X509Chain();
        chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!chain.Build(certificate!))
            Fail("its certificate is not trusted (" + string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())) + ")");
        var name = certificate!.GetNameInfo(X509NameType.SimpleName, false);
        if (name != signer) Fail("it is signed by " + name + ", not " + signer);
    }

    /// <summary>Just enough DER to walk the signed content.</summary>
    private static class Der
    {
        /// <summary>The element at 'at': its tag, where its content starts and how long it is;
        /// 'at' moves past it.</summary>
        public static (int Tag, int Start, int Length) Read(byte[] data, ref int at)
        {
            if (at + 2 > data.Length) throw new InvalidDataException("the signed content is cut short");
            var tag = data[at++];
            int length = data[at++];
            if (length >= 0x80)
            {
                var count = length & 0x7f;
                length = 0;
                for (var i = 0; i < count; i++) length = (length << 8) | data[at++];
            }
            var start = at;
            if (length < 0 || start + length > data.Length) throw new InvalidDataException("the signed content is cut short");
            at = start + length;
            return (tag, start, length);
        }

        public static string Oid(byte[] data, int start, int length)
        {
            var parts = new System.Collections.Generic.List<long> { data[start] / 40, data[start] % 40 };
            long value = 0;
            for (var i = start + 1; i < start + length; i++)
            {
                value = (value << 7) | (data[i] & 0x7fL);
                if ((data[i] & 0x80) == 0) { parts.Add(value); value = 0; }
            }
            return string.Join(".", parts);
        }
    }
}
