/*
 * Keeps a desktop shortcut pointing at the installed launcher executable and removes the old-named
 * shortcut when it belongs to this launcher. EnsureForCurrentInstallation goes ahead only when the
 * running process is the installed executable, then hands the desktop folder to EnsureShortcut and
 * discards any failure. EnsureShortcut drives the WScript.Shell COM object, asks IsOurLauncher
 * before overwriting or deleting anything, and releases each COM object it creates in finally
 * blocks.
 */
using System.Runtime.InteropServices;
using Gml.Client.Helpers;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Moves the desktop shortcut of an installed launcher from ReignCraft Launcher.lnk to ReignCraft.lnk, creating
/// or repairing it as needed. The migration is idempotent and Windows-only.
/// </summary>
public static class InstalledLauncherShortcut
{
    private const string ProductName = "ReignCraft Launcher";
    private const string CompanyName = "Sunflower";

    public static void EnsureForCurrentInstallation()
    {
        // On non-Windows systems, or when the process path is unknown, this returns without
        // touching the desktop.
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } runningExecutable)
        {
            return;
        }

        var installedExecutable = Path.Combine(LegacyLauncherBridge.InstallationDirectory,
            LegacyLauncherBridge.ExecutableName);
        // Full paths are compared case-insensitively, so a copy run from any other folder never
        // creates the shortcut.
        if (!string.Equals(Path.GetFullPath(runningExecutable), Path.GetFullPath(installedExecutable),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Exceptions from COM or file access are discarded, so a shortcut problem cannot break
            // the caller.
            EnsureShortcut(installedExecutable, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }
        catch (Exception)
        {
        }
    }

    public static bool EnsureShortcut(string executable, string desktop)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
        {
            return false;
        }

        var target = Path.GetFullPath(executable);
        var shortcut = Path.Combine(desktop, "ReignCraft.lnk");
        dynamic? shell = null;
        dynamic? link = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            // The dynamic RCW member names are the contract of the system WScript.Shell COM object.
            link = shell!.CreateShortcut(shortcut);
            // A shortcut already at the new name that targets some other program is left as is,
            // and the method reports false.
            if (File.Exists(shortcut) && !IsOurLauncher((string)link.TargetPath, target))
            {
                return false;
            }

            // When the shortcut already targets this executable with empty arguments, the property
            // writes below are not saved. For example, the same target with arguments "-x" makes
            // this false, so the shortcut is saved again with the arguments cleared.
            var repairExisting = File.Exists(shortcut) &&
                                 string.Equals((string)link.TargetPath, target, StringComparison.OrdinalIgnoreCase) &&
                                 string.IsNullOrEmpty((string)link.Arguments);

            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.Arguments = string.Empty;
            link.Description = "ReignCraft";
            // The ",0" suffix picks the first icon resource inside the executable.
            link.IconLocation = target + ",0";
            if (!repairExisting)
            {
                link.Save();
            }

            var previous = Path.Combine(desktop, "ReignCraft Launcher.lnk");
            if (File.Exists(previous))
            {
                dynamic? oldLink = null;
                try
                {
                    oldLink = shell!.CreateShortcut(previous);
                    if (IsOurLauncher((string)oldLink.TargetPath, target))
                    {
                        // The old shortcut is removed only when it points at this launcher;
                        // otherwise it stays on the desktop.
                        File.Delete(previous);
                    }
                }
                finally
                {
                    if (oldLink != null && Marshal.IsComObject((object)oldLink)) Marshal.ReleaseComObject((object)oldLink);
                }
            }

            // True also covers the case where saving was skipped because a matching shortcut
            // already existed.
            return File.Exists(shortcut);
        }
        finally
        {
            if (link != null && Marshal.IsComObject((object)link)) Marshal.ReleaseComObject((object)link);
            if (shell != null && Marshal.IsComObject((object)shell)) Marshal.ReleaseComObject((object)shell);
        }
    }

    private static bool IsOurLauncher(string candidate, string installed)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        // An exact match needs no disk or version check.
        if (string.Equals(candidate, installed, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A shortcut pointing elsewhere is owned only when its local EXE is still on disk and carries our
        // product identity.
        if (!Path.IsPathFullyQualified(candidate) || candidate.StartsWith(@"\\", StringComparison.Ordinal) ||
            !string.Equals(Path.GetExtension(candidate), ".exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(candidate))
        {
            return false;
        }

        try
        {
            // Unreadable version info, or any mismatch in product or company name, counts as not
            // ours.
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(candidate);
            return version.ProductName == ProductName && version.CompanyName == CompanyName;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
