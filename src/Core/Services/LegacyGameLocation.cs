using System.IO;
using System.Text.Json;
using SQLite;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Keeps all read-only recognition of launcher data from the old product name in one small place.
/// </summary>
public static class LegacyGameLocation
{
    private sealed class SavedPath { public string Value { get; set; } = ""; }

    /// <summary>
    /// Returns the stored install folder if it still exists. Otherwise it returns legacyRoot when
    /// that has a "game data" folder, and null when it does not.
    /// </summary>
    public static string? Find(string legacyRoot)
    {
        var database = Path.Combine(legacyRoot, "data.db");
        if (File.Exists(database))
        {
            try
            {
                // Opened read-only so the old launcher's data is never altered.
                using var connection = new SQLiteConnection(database, SQLiteOpenFlags.ReadOnly, true);
                var rows = connection.Query<SavedPath>("SELECT Value FROM StorageItems WHERE Key = ? LIMIT 1", "InstallationDirectory");
                if (rows.Count > 0)
                {
                    // The value is stored as a JSON string, so it is deserialized to remove the
                    // quoting and escapes.
                    var value = JsonSerializer.Deserialize<string>(rows[0].Value);
                    if (!string.IsNullOrWhiteSpace(value) && Path.IsPathFullyQualified(value) && Directory.Exists(value))
                        return Path.GetFullPath(value);
                }
            }
            // Keep the launcher usable even when the old settings file is locked or damaged.
            catch (Exception exception) when (exception is SQLiteException or JsonException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                Console.WriteLine("Old game location could not be read: " + exception.GetType().Name);
            }
        }
        // Also reached when the database could not be read or gave no usable folder.
        return Directory.Exists(Path.Combine(legacyRoot, "game data")) ? legacyRoot : null;
    }
}
