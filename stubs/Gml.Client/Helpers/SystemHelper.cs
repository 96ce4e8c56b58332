// Stand-in for the Gml.Client backend client library, which can't be had here: system names and file hashes.
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Gml.Client.Helpers;

public static class SystemHelper
{
    public static string GetOsName() =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    public static string GetArchitecture() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public static string ComputeSha1(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA1.HashData(stream));
    }
}
