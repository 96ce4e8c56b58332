// Stand-in for the Gml.Client backend client library, which can't be had here: the game's start information.
using System.Diagnostics;
using Gml.Client.Helpers;
using Gml.Dto.Profile;

namespace Gml.Client.GameLoader;

public sealed record GameStartOptions(int MemoryMb, bool FullScreen, int Width, int Height, string UserName, string Uuid, string AccessToken);

public static class GameProcess
{
    public static bool IsUpToDate(string path, string sha1) =>
        File.Exists(path) && string.Equals(SystemHelper.ComputeSha1(path), sha1, StringComparison.OrdinalIgnoreCase);

    public static ProcessStartInfo CreateStartInfo(ProfileReadInfoDto info, string profileDirectory, GameStartOptions options)
    {
        var directory = Path.GetFullPath(profileDirectory);
        var java = Path.GetFullPath(Path.Combine(directory, info.JavaPath));
        if (!OperatingSystem.IsWindows() && File.Exists(java))
            File.SetUnixFileMode(java, File.GetUnixFileMode(java) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

        var start = new ProcessStartInfo(java)
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add($"-Xmx{options.MemoryMb}M");
        foreach (var argument in info.JvmArguments) start.ArgumentList.Add(argument);
        start.ArgumentList.Add(info.MainClass);
        foreach (var argument in info.GameArguments)
            start.ArgumentList.Add(argument
                .Replace("${auth_player_name}", options.UserName)
                .Replace("${auth_uuid}", options.Uuid)
                .Replace("${auth_access_token}", options.AccessToken)
                .Replace("${game_directory}", directory)
                .Replace("${version_name}", info.GameVersion));
        if (options.FullScreen)
            start.ArgumentList.Add("--fullscreen");
        else
            foreach (var argument in new[] { "--width", options.Width.ToString(), "--height", options.Height.ToString() })
                start.ArgumentList.Add(argument);
        return start;
    }
}
