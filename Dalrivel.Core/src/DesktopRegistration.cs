/*
 * Installs and removes a per-user Windows desktop integration for the launcher. Install copies the
 * launcher from a verified release slot into the install root, then writes a shortcut, a URL
 * protocol handler and an Add/Remove Programs uninstall entry under HKEY_CURRENT_USER. Before
 * overwriting anything, Install checks that the existing launcher hashes to a known release and
 * that the protocol command, uninstall entry and shortcut are absent or already point at this
 * launcher. Remove, UseRemovalRecovery and RefreshVersion rebuild the expected strings through
 * UninstallCommand and ProtocolCommand and change only entries that still match them exactly.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Dalrivel.Contracts;
using System.Security.Cryptography;

namespace Dalrivel.Core;

[SupportedOSPlatform("windows")]
public static class DesktopRegistration
{
    public static async Task Install(
        RuntimeSlots slots,
        string releaseId,
        CancellationToken cancellation = default,
        DesktopRegistrationPaths? paths = null)
    {
        slots.RequireAvailable();
        paths ??= DesktopRegistrationPaths.CurrentUser;
        // The release is verified before its file list is read and its launcher is copied.
        await slots.VerifyInstalled(releaseId, cancellation);
        var source = SafePath.Under(slots.VersionDirectory(releaseId), "DALRIVEL.Launcher.exe");
        var target = SafePath.Under(slots.Root, "DALRIVEL.Launcher.exe");
        // Single throws if the release lists zero or several launcher entries.
        var nextHash = slots.ReadInstalled(releaseId).Release.Files.Single(f =>
            f.Path == "DALRIVEL.Launcher.exe").Sha256;
        if (File.Exists(target))
        {
            var currentHash = await Hash(target, cancellation);
            var pointer = slots.ReadPointer();
            // Collects launcher hashes from the current, previous and failed releases whose
            // directories still exist. The query is lazy, so it runs only when Contains is
            // reached, which happens only if the current file differs from nextHash.
            var known = new[] { pointer?.Current, pointer?.Previous }
                .Concat(pointer?.FailedReleases ?? Array.Empty<string>())
                .Where(id => id is not null)
                .Distinct()
                .Where(id => Directory.Exists(slots.VersionDirectory(id!)))
                .Select(id => slots.ReadInstalled(id!).Release.Files.Single(f =>
                    f.Path == "DALRIVEL.Launcher.exe").Sha256);
            // Each known release must list exactly one DALRIVEL.Launcher.exe entry; Single throws
            // otherwise.
            ReleaseDocuments.Require(currentHash == nextHash || known.Contains(currentHash),
                "Unrecognized launcher at installation destination");
        }
        // Staging through a .next file means the target is replaced only by a copy whose hash was
        // checked. A leftover .next file that does not match nextHash stops the install instead of
        // being overwritten.
        var temporary = SafePath.Under(slots.Root, "DALRIVEL.Launcher.exe.next");
        if (File.Exists(temporary))
        {
            ReleaseDocuments.Require(await Hash(temporary, cancellation) == nextHash,
                "Unrecognized pending launcher preserved");
        }
        File.Copy(source, temporary, true);
        ReleaseDocuments.Require(await Hash(temporary, cancellation) == nextHash, "Bootstrap copy verification failed");
        File.Move(temporary, target, true);
        // ProtocolCommand also rejects a target path that cannot be safely quoted, before any
        // registry write.
        var command = ProtocolCommand(target);
        // A missing key or a non-string default value counts as free; a string value must equal
        // this exact command.
        using (var existing = Registry.CurrentUser.OpenSubKey(paths.ProtocolKey + "\\shell\\open\\command"))
            ReleaseDocuments.Require(existing?.GetValue("") is not string existingCommand || existingCommand == command, "Another application owns the dalrivel protocol");
        // An existing entry is accepted only if InstallLocation matches the root
        // case-insensitively and UninstallString is exactly this launcher's command.
        using (var existing = Registry.CurrentUser.OpenSubKey(paths.UninstallKey))
            ReleaseDocuments.Require(existing is null || (string.Equals(existing.GetValue("InstallLocation") as string, slots.Root, StringComparison.OrdinalIgnoreCase)
                && existing.GetValue("UninstallString") as string == UninstallCommand(target)),
                "Another application owns the DALRIVEL uninstall entry");
        // The shortcut is written before the registry, and it throws if a shortcut with this name
        // points elsewhere.
        Shortcut(paths.Shortcut, target, slots.Root, create: true);
        using (var protocol = Registry.CurrentUser.CreateSubKey(paths.ProtocolKey)!)
        {
            protocol.SetValue("", "URL:DALRIVEL game content");
            // An empty "URL Protocol" value is what Windows uses to mark the key as a URL scheme
            // handler.
            protocol.SetValue("URL Protocol", "");
            using (var icon = protocol.CreateSubKey("DefaultIcon")!)
                icon.SetValue("", $"\"{target}\",0");
            using (var shell = protocol.CreateSubKey(@"shell\open\command")!)
                shell.SetValue("", command);
        }
        // The try/finally disposes the key even if a SetValue call throws.
        var uninstall = Registry.CurrentUser.CreateSubKey(paths.UninstallKey)!;
        try
        {
            uninstall.SetValue("DisplayName", "DALRIVEL");
            uninstall.SetValue("Publisher", "DALRIVEL");
            uninstall.SetValue("DisplayVersion", slots.ReadInstalled(releaseId).Release.Version);
            uninstall.SetValue("InstallLocation", slots.Root);
            uninstall.SetValue("DisplayIcon", target);
            uninstall.SetValue("UninstallString", UninstallCommand(target));
            // NoModify and NoRepair set to DWORD 1 hide the modify and repair options for the
            // entry.
            uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
            uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        finally
        {
            uninstall.Dispose();
        }
    }

    /// <summary>
    /// Ownership of both registry keys is decided before anything is deleted. The root is
    /// normalized so it compares with the stored InstallLocation. Passing recoveryCommand also
    /// recognizes an entry that UseRemovalRecovery rewrote.
    /// </summary>
    public static void Remove(string root, DesktopRegistrationPaths? paths = null, string? recoveryCommand = null)
    {
        paths ??= DesktopRegistrationPaths.CurrentUser;
        root = FolderPaths.Normalize(root);
        var launcher = SafePath.Under(root, "DALRIVEL.Launcher.exe");
        bool ownsProtocol;
        using (var key = Registry.CurrentUser.OpenSubKey(paths.ProtocolKey + @"\shell\open\command"))
            ownsProtocol = key?.GetValue("") as string == ProtocolCommand(launcher);
        bool ownsUninstall;
        using (var key = Registry.CurrentUser.OpenSubKey(paths.UninstallKey))
            ownsUninstall = string.Equals(key?.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase)
                && (key?.GetValue("UninstallString") as string == UninstallCommand(launcher)
                    || (recoveryCommand is not null && key?.GetValue("UninstallString") as string == recoveryCommand));
        // A missing shortcut is skipped, and an existing one is deleted only if it targets this
        // launcher with no arguments.
        Shortcut(paths.Shortcut, launcher, root, create: false);
        // Passing false lets DeleteSubKeyTree skip a key that is already gone.
        if (ownsProtocol) Registry.CurrentUser.DeleteSubKeyTree(paths.ProtocolKey, false);
        if (ownsUninstall) Registry.CurrentUser.DeleteSubKeyTree(paths.UninstallKey, false);
    }

    /// <summary>
    /// Swaps UninstallString for the given command only while the entry still belongs to this root.
    /// Accepting either the standard command or the same command lets a repeated call succeed. A
    /// missing entry is left alone.
    /// </summary>
    public static void UseRemovalRecovery(string root, string command, DesktopRegistrationPaths? paths = null)
    {
        paths ??= DesktopRegistrationPaths.CurrentUser;
        using var key = Registry.CurrentUser.OpenSubKey(paths.UninstallKey, true);
        if (key is null) return;
        ReleaseDocuments.Require(
            string.Equals(key.GetValue("InstallLocation") as string, FolderPaths.Normalize(root), StringComparison.OrdinalIgnoreCase)
                && (key.GetValue("UninstallString") as string == UninstallCommand(
                        SafePath.Under(root, "DALRIVEL.Launcher.exe"))
                    || key.GetValue("UninstallString") as string == command),
            "Uninstall registration changed");
        key.SetValue("UninstallString", command);
    }

    public static void RefreshVersion(string root, string version, DesktopRegistrationPaths? paths = null)
    {
        paths ??= DesktopRegistrationPaths.CurrentUser;
        root = FolderPaths.Normalize(root);
        using var key = Registry.CurrentUser.OpenSubKey(paths.UninstallKey, true);
        // It returns silently when the entry is missing or belongs to another install, so version
        // refresh never claims an entry.
        if (key is null || !string.Equals(key.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase)
            || key.GetValue("UninstallString") as string != UninstallCommand(SafePath.Under(root, "DALRIVEL.Launcher.exe")))
            return;
        // The value is written only when it differs.
        if (key.GetValue("DisplayVersion") as string != version) key.SetValue("DisplayVersion", version);
    }

    private static void Shortcut(string shortcut, string target, string root, bool create)
    {
        // NoLinks runs even for removal, before the shortcut file is checked.
        SafePath.NoLinks(shortcut);
        if (!create && !File.Exists(shortcut)) return;
        // Shortcuts are handled through the WScript.Shell COM object via late binding.
        // CreateShortcut returns an object for the path, and Save writes the file.
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows shortcut service is unavailable");
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            dynamic link = shell.CreateShortcut(shortcut);
            try
            {
                // Owned means the target matches this launcher case-insensitively and no arguments
                // are set.
                bool owned = string.Equals((string)link.TargetPath, target, StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty((string)link.Arguments);
                if (create)
                {
                    ReleaseDocuments.Require(!File.Exists(shortcut) || owned, "Another shortcut already uses the DALRIVEL name");
                    link.TargetPath = target;
                    link.WorkingDirectory = root;
                    link.Description = "DALRIVEL";
                    link.Save();
                }
                else if (owned)
                {
                    File.Delete(shortcut);
                }
            }
            finally { Marshal.FinalReleaseComObject(link); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>
    /// ProtocolCommand is called only to validate the path, and its result is discarded. For
    /// example, C:\Games\DALRIVEL.Launcher.exe becomes "C:\Games\DALRIVEL.Launcher.exe"
    /// --uninstall.
    /// </summary>
    public static string UninstallCommand(string launcher)
    {
        ProtocolCommand(launcher);
        return $"\"{launcher}\" --uninstall";
    }

    /// <summary>
    /// Relative paths, quotes and control characters are rejected because the path is embedded in
    /// quotes in a shell command. Windows replaces %1 with the clicked URL.
    /// </summary>
    public static string ProtocolCommand(string launcher)
    {
        ReleaseDocuments.Require(Path.IsPathFullyQualified(launcher)
            && !launcher.Any(c => c == '"' || char.IsControl(c)), "Invalid launcher registration path");
        return $"\"{launcher}\" --install-link \"%1\"";
    }

    private static async Task<string> Hash(string path, CancellationToken cancellation)
    {
        await using var stream = File.OpenRead(path);
        // Install compares against release hashes with ordinal equality, so the lowercase hex
        // format must match theirs.
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellation));
    }
}
