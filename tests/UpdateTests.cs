/*
 * Exercises LauncherUpdater against a live backend. A newer served version is downloaded with
 * progress reports, an equal version yields null, and an unreachable host throws and leaves no
 * files. It also runs the update worker, which waits for a finished process, swaps in the new
 * executable and starts it.
 */
using System.Diagnostics;
using Gml.Backend;
using Gml.Client;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Tests;

public class UpdateTests
{
    /// <summary>
    /// Report may be called from other threads, so each add is done under a lock on the list.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task NewerLauncherIsDownloadedWithProgress()
    {
        using var temp = new Temp();
        foreach (var file in Directory.EnumerateFiles(Env.DataDir, "*", SearchOption.AllDirectories))
        {
            var copy = temp[Path.Combine("data", Path.GetRelativePath(Env.DataDir, file))];
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        File.WriteAllText(temp["data/launcher/version.json"], """{"version":"9.9.9"}""");
        await using var backend = await Env.StartBackendAsync(temp["data"]);
        using var client = new GmlApiClient(backend.Address());
        var progress = new Recorder();
        var downloaded = await LauncherUpdater.DownloadUpdateAsync(client, new Version(1, 0, 0, 0), temp.Dir, progress);
        Assert.Equal(File.ReadAllBytes(temp["data/launcher/ElraRel"]), File.ReadAllBytes(downloaded!));
        // The final progress report must be exactly 100.
        Assert.Equal(100, progress.Values.Last());
    }

    [Fact]
    public async Task NoUpdateForTheSameVersionAndAnUnreachableBackendThrows()
    {
        using var temp = new Temp();
        using var client = new GmlApiClient(await Env.SharedHost());
        // The shared backend serves the same version, so no download takes place and null is
        // returned.
        Assert.Null(await LauncherUpdater.DownloadUpdateAsync(client, new Version(1, 0, 0, 0), temp.Dir, null));
        using var down = new GmlApiClient(Env.ClosedHost());
        await Assert.ThrowsAsync<HttpRequestException>(() => LauncherUpdater.DownloadUpdateAsync(down, new Version(1, 0), temp.Dir, null));
        // The failed attempt must leave the target folder completely empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp.Dir));
    }

    [Fact]
    public async Task UpdateWorkerReplacesTheLauncherAndStartsIt()
    {
        // Without the --update-worker flag the call does nothing and returns false.
        Assert.False(LauncherUpdater.TryRunUpdateWorker(["--minimized"]));
        using var temp = new Temp();
        var script = $"#!/bin/sh\ntouch '{temp["started"]}'\n";
        File.WriteAllText(temp["ElraRel.update"], script);
        File.WriteAllText(temp["ElraRel"], "old");
        // A process that has already exited supplies a PID, so the worker need not actually wait.
        using var ended = Process.Start("true")!;
        ended.WaitForExit();
        // The arguments are the flag, the PID to wait on, the downloaded file and the file to
        // replace.
        Assert.True(LauncherUpdater.TryRunUpdateWorker(["--update-worker", ended.Id.ToString(), temp["ElraRel.update"], temp["ElraRel"]]));
        // The target gets the update's content, the update file is removed, and the user execute
        // bit is set before the new file is started.
        Assert.Equal((script, false), (File.ReadAllText(temp["ElraRel"]), File.Exists(temp["ElraRel.update"])));
        Assert.True(File.GetUnixFileMode(temp["ElraRel"]).HasFlag(UnixFileMode.UserExecute));
        await Env.Until(() => File.Exists(temp["started"]));
    }
}
