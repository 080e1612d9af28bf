/*
 * Rewrites the icon of .lnk shortcuts that point at executables inside this installation. Refresh
 * hashes the bundled icon and writes a per-user copy named after that hash if none exists yet. It
 * then walks the desktop, Start menu and pinned-taskbar folders through the WScript.Shell COM
 * object, using OwnsTarget to decide which shortcuts belong to the installation. Each rewritten or
 * redrawn shortcut is announced to the shell, followed by one association-change notice if any was
 * touched. I/O, access and COM failures are swallowed, both per shortcut and for the whole pass.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Telvinia.Desktop;

/// <summary>
/// Repairs the icon on shortcuts that target this TELVINIA installation.
/// Per-user shortcuts are pointed at a stable branded copy of the bundled icon,
/// shortcuts in the shared desktop and Start menu at the bundled icon itself.
/// Only the shortcut's IconLocation is rewritten; all other properties are kept.
/// </summary>
internal static class LauncherIconRepair
{
    /// <summary>
    /// Called with the item path after each shortcut is saved or needs a redraw, and once at the
    /// end with a null item.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint change, uint flags, string? item, nint second);

    /// <summary>
    /// Returns quietly when the bundled icon file or the WScript.Shell ProgID is missing.
    /// </summary>
    public static void Refresh()
    {
        try
        {
            var bundledIcon = Path.Combine(AppContext.BaseDirectory, "Assets", "welvavel-launcher.ico");
            if (!File.Exists(bundledIcon))
                return;

            var iconBytes = File.ReadAllBytes(bundledIcon);
            // The cache file name keeps the first 16 hex characters of the SHA-256 digest. Changed
            // icon bytes therefore produce a new path, and shortcuts still holding the old path no
            // longer match the desired value, so they are rewritten.
            var digest = Convert.ToHexStringLower(SHA256.HashData(iconBytes));
            var brandRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RaltaRel", "Launcher", "Brand");
            Directory.CreateDirectory(brandRoot);
            var cachedIcon = Path.Combine(brandRoot, $"launcher-{digest[..16]}.ico");
            // True only on the run that creates the cached file. It forces a redraw of shortcuts
            // that already hold the right path but whose icon file has just been written again.
            var wroteCache = !File.Exists(cachedIcon);
            if (wroteCache)
                File.WriteAllBytes(cachedIcon, iconBytes);

            // The trailing separator is trimmed so that Name yields the last folder. Example:
            // running from C:\Apps\X\current\ makes the installation C:\Apps\X, so targets
            // anywhere under C:\Apps\X count as owned.
            var appRoot = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var installation = appRoot.Name.Equals("current", StringComparison.OrdinalIgnoreCase)
                ? appRoot.Parent!.FullName
                : appRoot.FullName;

            var locations = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"),
            };
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
                return;

            dynamic? shell = null;
            var refreshedShellAssociation = false;
            try
            {
                shell = Activator.CreateInstance(shellType)!;
                // Missing folders are skipped, and duplicates are removed case-insensitively when
                // two special folders resolve to the same path.
                foreach (var folder in locations
                             .Where(Directory.Exists)
                             .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Only the two Start menu roots are searched recursively; the desktops and the
                    // taskbar folder are scanned at top level. Reparse points are skipped and
                    // inaccessible entries are ignored.
                    var topLevelOnly = !folder.Equals(Environment.GetFolderPath(Environment.SpecialFolder.Programs), StringComparison.OrdinalIgnoreCase) &&
                                       !folder.Equals(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), StringComparison.OrdinalIgnoreCase);
                    var enumerationOptions = new EnumerationOptions
                    {
                        RecurseSubdirectories = !topLevelOnly,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint,
                    };
                    foreach (var shortcutPath in Directory.EnumerateFiles(
                                 folder,
                                 "*.lnk",
                                 enumerationOptions))
                    {
                        var fileName = Path.GetFileName(shortcutPath);
                        // This name filter runs before the shortcut is opened through COM. Only
                        // files whose name contains Dav or TELVINIA are loaded.
                        if (!fileName.Contains("Dav", StringComparison.OrdinalIgnoreCase) &&
                            !fileName.Contains("TELVINIA", StringComparison.OrdinalIgnoreCase))
                            continue;

                        dynamic? link = null;
                        try
                        {
                            link = shell.CreateShortcut(shortcutPath);
                            var target = (string)link.TargetPath;
                            // Ownership is decided by the target path, so shortcuts to other
                            // programs are left untouched.
                            if (!OwnsTarget(target, installation))
                                continue;

                            // Shortcuts under the shared desktop or shared Start menu point at the
                            // bundled icon, because the cached copy lives in one user's local
                            // AppData. The separator appended to each prefix stops a folder that
                            // merely starts with the same name from matching.
                            var managedIcon = shortcutPath.StartsWith(
                                                  Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) +
                                                  Path.DirectorySeparatorChar,
                                                  StringComparison.OrdinalIgnoreCase) ||
                                              shortcutPath.StartsWith(
                                                  Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) +
                                                  Path.DirectorySeparatorChar,
                                                  StringComparison.OrdinalIgnoreCase)
                                                  ? bundledIcon
                                                  : cachedIcon;
                            // ",0" selects the first icon in the file. The case-insensitive
                            // comparison means a path differing only in case is not rewritten.
                            var desired = managedIcon + ",0";
                            if (string.Equals((string)link.IconLocation, desired, StringComparison.OrdinalIgnoreCase))
                            {
                                if (wroteCache)
                                {
                                    SHChangeNotify(0x2000 /* SHCNE_UPDATEITEM */, 0x0005 /* SHCNF_PATHW */, shortcutPath, nint.Zero);
                                    refreshedShellAssociation = true;
                                }
                                continue;
                            }

                            // Only IconLocation is assigned before Save, so the other properties
                            // loaded by CreateShortcut are written back as they were.
                            link.IconLocation = desired;
                            link.Save();
                            refreshedShellAssociation = true;
                            SHChangeNotify(0x2000 /* SHCNE_UPDATEITEM */, 0x0005 /* SHCNF_PATHW */, shortcutPath, nint.Zero);
                        }
                        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException)
                        {
                            // A user may have moved, locked or removed an individual
                            // shortcut. Continue with every remaining shortcut.
                        }
                        finally
                        {
                            // The link is released in finally, so each COM reference is dropped
                            // even after continue or a caught exception.
                            if (link is not null && Marshal.IsComObject(link))
                                Marshal.ReleaseComObject(link);
                        }
                    }
                }
            }
            finally
            {
                if (shell is not null && Marshal.IsComObject(shell))
                    Marshal.ReleaseComObject(shell);
            }

            // Sent once, and only when at least one shortcut was saved or redrawn.
            if (refreshedShellAssociation)
                SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, null, nint.Zero);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
        {
            // Icon repair is best effort; the launcher remains usable without it.
        }
    }

    /// <summary>
    /// Returns true only when the target's file name is one of three launcher executables and its
    /// full path lies inside the installation folder. Example: with installation C:\Apps\X, the
    /// target C:\Apps\X\1.2\TELVINIA.exe gives true, while C:\Apps\X2\TELVINIA.exe gives false
    /// because the prefix includes the separator.
    /// </summary>
    internal static bool OwnsTarget(string target, string installation)
    {
        if (string.IsNullOrWhiteSpace(target))
            return false;
        var executableName = Path.GetFileName(target);
        if (!executableName.Equals("ZenviRix Control Center.exe", StringComparison.OrdinalIgnoreCase) &&
            !executableName.Equals("TELVINIA.exe", StringComparison.OrdinalIgnoreCase) &&
            !executableName.Equals("RaltaRel.Launcher.exe", StringComparison.OrdinalIgnoreCase))
            return false;

        var fullTarget = Path.GetFullPath(target);
        // GetFullPath normalises the path before the prefix test, and trimming the installation's
        // trailing separator ensures exactly one separator is appended.
        var fullInstallation = Path.GetFullPath(installation).TrimEnd(Path.DirectorySeparatorChar);
        return fullTarget.StartsWith(
            fullInstallation + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }
}
