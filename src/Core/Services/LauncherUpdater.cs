using System.Diagnostics;
using Gml.Client;
using Gml.Client.Helpers;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Downloads a newer launcher and lets a second copy of the launcher, the update worker, put it in
/// place once this one has closed.
/// </summary>
public static class LauncherUpdater
{
    private const string WorkerArgument = "--update-worker";

    /// <summary>
    /// Returns the downloaded file when the backend offers a version newer than current for this
    /// system, else null.
    /// </summary>
    public static async Task<string?> DownloadUpdateAsync(GmlApiClient client, Version current, string directory,
        IProgress<double>? progress)
    {
        var latest = await client.GetLauncherVersionAsync(SystemHelper.GetOsName(), SystemHelper.GetArchitecture());
        if (latest is null || !Version.TryParse(latest.Version, out var version) || Normalize(version) <= Normalize(current))
        {
            return null;
        }

        var file = Path.Combine(directory, latest.FileName + ".update");
        await client.DownloadLauncherAsync(latest, file, progress);
        return file;
    }

    /// <summary>
    /// Starts the executable as the update worker for this process.
    /// </summary>
    public static void StartUpdateWorker(string downloaded, string executable)
    {
        Process.Start(executable, [WorkerArgument, Environment.ProcessId.ToString(), downloaded, executable]).Dispose();
    }

    /// <summary>
    /// True when the arguments made this process the update worker: it waited for the old launcher to
    /// end, put the downloaded file in its place and started it.
    /// </summary>
    public static bool TryRunUpdateWorker(string[] args)
    {
        if (args is not [WorkerArgument, var processId, var downloaded, var target])
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(int.Parse(processId));
            process.WaitForExit();
        }
        catch (ArgumentException)
        {
            // That process has already ended.
        }

        if (OperatingSystem.IsWindows())
        {
            // The worker runs from the target itself, and a running executable can be renamed but
            // not overwritten.
            var aside = target + ".old";
            File.Delete(aside);
            File.Move(target, aside);
            File.Move(downloaded, target);
        }
        else
        {
            File.Move(downloaded, target, true);
            File.SetUnixFileMode(target, File.GetUnixFileMode(target)
                                         | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }

        Process.Start(target).Dispose();
        return true;
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
