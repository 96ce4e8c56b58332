using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Locates the installed launcher and hands an older copy over to it.
/// </summary>
public static class LegacyLauncherBridge
{
    public static string InstallationDirectory { get; } = Path.Combine(Environment.GetFolderPath(
            OperatingSystem.IsWindows()
                ? Environment.SpecialFolder.ApplicationData
                : Environment.SpecialFolder.UserProfile),
        "ElraRel");

    public static string ExecutableName => OperatingSystem.IsWindows() ? "ElraRel.exe" : "ElraRel";

    /// <summary>
    /// Starts the installed launcher with the same arguments when this process is another copy.
    /// </summary>
    public static bool TryRun(string[] args, string installationDirectory)
    {
        var installed = Path.GetFullPath(Path.Combine(installationDirectory, ExecutableName));
        if (Environment.ProcessPath is not { } running
            || string.Equals(Path.GetFullPath(running), installed, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(installed))
        {
            return false;
        }

        var start = new ProcessStartInfo(installed) { WorkingDirectory = installationDirectory };
        foreach (var argument in args)
        {
            start.ArgumentList.Add(argument);
        }

        Process.Start(start)?.Dispose();
        return true;
    }

    /// <summary>
    /// Returns the owned instance mutex for the executable, or null when another process holds it.
    /// </summary>
    public static Mutex? AcquireInstance(string executablePath)
    {
        // A hash of the full path gives a name that is valid on every system; the path is compared
        // case-insensitively, as Windows treats it. Global makes it one for every session.
        var hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(executablePath).ToLowerInvariant())));
        var mutex = new Mutex(false, @"Global\ElraRel-" + hash);
        try
        {
            if (mutex.WaitOne(0))
            {
                return mutex;
            }
        }
        catch (AbandonedMutexException)
        {
            return mutex;
        }

        mutex.Dispose();
        return null;
    }
}
