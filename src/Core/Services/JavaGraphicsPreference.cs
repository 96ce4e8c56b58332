/*
 * Sets or rolls back the per-executable GPU preference for Java executables under a game root. The
 * store is injectable and defaults to the current user's DirectX registry key on Windows 10 build
 * 19041 or later. Configure works under one lock and saves each changed executable's previous and
 * applied values to a JSON backup before writing. Disabling restores only values that still match
 * what was applied, and every outcome, including any exception, comes back as a status string.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Keeps managed Java on the Windows high-performance GPU without changing user-created Java options.
/// </summary>
public static class JavaGraphicsPreference
{
    /// <summary>
    /// Serializes calls in this process so two runs cannot read and rewrite the shared backup file
    /// at once.
    /// </summary>
    private static readonly object Sync = new();

    public static string Configure(string executable, string gameRoot, bool enabled, IAppGraphicsPreferences? preferences = null)
    {
        try
        {
            if (preferences is null)
            {
                if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
                    return "unsupported";
                preferences = new WindowsPreferences();
            }

            lock (Sync)
            {
                // The trailing separator makes the prefix test in IsManagedJava reject sibling
                // folders, so root "games" does not match "games2".
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)) + Path.DirectorySeparatorChar;
                var backup = Path.Combine(root, "diagnostics", "gpu-preferences.json");
                // Nothing was ever applied, so disabling touches no preference and creates no
                // backup.
                if (!enabled && !File.Exists(backup))
                    return "system preference";
                // A backup whose JSON is null deserializes to null and is reported below instead
                // of being overwritten.
                var saved = File.Exists(backup) ? JsonSerializer.Deserialize<Dictionary<string, SavedPreference>>(File.ReadAllText(backup)) : new(StringComparer.OrdinalIgnoreCase);
                if (saved is null)
                    return "invalid preference backup";

                if (!enabled)
                {
                    foreach (var (path, entry) in saved)
                    {
                        // Only entries still holding the applied value are restored, so a value
                        // the user changed since is kept.
                        if (IsManagedJava(path, root) && preferences.Read(path) == entry.Applied)
                        {
                            if (entry.Previous is null) preferences.Remove(path);
                            else preferences.Write(path, entry.Previous);
                        }
                    }
                    Save(backup, new());
                    return "previous preferences restored";
                }

                if (!Path.IsPathFullyQualified(executable))
                    return "unmanaged Java";
                executable = Path.GetFullPath(executable);
                if (!IsManagedJava(executable, root) || !File.Exists(executable))
                    return "unmanaged Java";

                // Distinct drops the repeat when the executable is itself java.exe or javaw.exe,
                // and missing files are skipped.
                var targets = new[] { executable, Path.Combine(Path.GetDirectoryName(executable)!, "java.exe"), Path.Combine(Path.GetDirectoryName(executable)!, "javaw.exe") }
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(File.Exists);
                foreach (var target in targets)
                {
                    // Preserve unrelated user Java choices instead of owning every Java alias on the PC.
                    var previous = preferences.Read(target);
                    var applied = HighPerformance(previous);
                    if (previous == applied)
                        continue;
                    // Keep the user's original value while a repair pass retries the same managed preference.
                    // Replacing the restore point would turn every later refresh into stale user state.
                    if (!saved.TryGetValue(target, out var entry) || previous != entry.Applied)
                        saved[target] = new(previous, applied);
                    else
                        saved[target] = entry with { Applied = applied };
                    // Saving before the write keeps a restore point for the old value if Write
                    // then fails.
                    Save(backup, saved);
                    preferences.Write(target, applied);
                }
                return "high-performance preference requested";
            }
        }
        catch (Exception exception)
        {
            return "skipped: " + exception.GetType().Name;
        }
    }

    /// <summary>
    /// Accepts only fully qualified local paths under root named java.exe or javaw.exe,
    /// case-insensitively.
    /// </summary>
    private static bool IsManagedJava(string path, string root) =>
        Path.IsPathFullyQualified(path)
        // A UNC base cannot identify a local game root, including nested shares beneath the same server.
        && !path.StartsWith(@"\\", StringComparison.Ordinal)
        && Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase)
        && (Path.GetFileName(path).Equals("java.exe", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).Equals("javaw.exe", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Example: "A=1;GpuPreference=1;" splits to ["A=1","GpuPreference=1"], filters to ["A=1"], and
    /// joins to "A=1;GpuPreference=2;", while null gives "GpuPreference=2;".
    /// </summary>
    private static string HighPerformance(string? current)
    {
        return string.Join(";", (current ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !part.TrimStart().StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase))
            .Append("GpuPreference=2")) + ";";
    }

    private static void Save(string path, Dictionary<string, SavedPreference> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(values));
        // Writing to a .tmp sibling first means a failed serialize leaves the previous backup in
        // place.
        File.Move(temp, path, true);
    }

    /// <summary>
    /// A null Previous means the executable had no value, so restoring deletes it instead of
    /// writing.
    /// </summary>
    private sealed record SavedPreference(string? Previous, string Applied);

    [SupportedOSPlatform("windows")]
    private sealed class WindowsPreferences : IAppGraphicsPreferences
    {
        private const string Key = @"Software\Microsoft\DirectX\UserGpuPreferences";

        public string? Read(string executable)
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            var raw = key?.GetValue(executable);
            // A non-string value throws, which Configure reports as a skipped status rather than
            // overwriting it.
            if (raw is not null and not string) throw new InvalidDataException("Unexpected GPU preference type");
            return (string?)raw;
        }

        public void Write(string executable, string value)
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key, true);
            key!.SetValue(executable, value, RegistryValueKind.String);
        }

        public void Remove(string executable)
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key, true);
            key?.DeleteValue(executable, false);
        }
    }
}
