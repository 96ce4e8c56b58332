using System.Text.Json;
using SQLite;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Keeps launcher values as JSON in data.db, the table that LegacyGameLocation reads. Each call
/// finishes before it returns, so a value read after a write is always the written one.
/// </summary>
public class StorageService : IStorageService
{
    private readonly SQLiteConnection _database;

    public StorageService(string? directory = null)
    {
        directory ??= LegacyLauncherBridge.InstallationDirectory;
        Directory.CreateDirectory(directory);
        _database = new SQLiteConnection(Path.Combine(directory, "data.db"));
        _database.CreateTable<StorageItem>();
    }

    public Task SetAsync<T>(string key, T value)
    {
        lock (_database)
        {
            _database.InsertOrReplace(new StorageItem { Key = key, Value = JsonSerializer.Serialize(value) });
        }

        return Task.CompletedTask;
    }

    public Task<T?> GetAsync<T>(string key)
    {
        lock (_database)
        {
            var item = _database.Find<StorageItem>(key);
            return Task.FromResult(item is null ? default : JsonSerializer.Deserialize<T>(item.Value));
        }
    }

    [Table("StorageItems")]
    private sealed class StorageItem
    {
        [PrimaryKey]
        public string Key { get; set; } = "";

        public string Value { get; set; } = "";
    }
}
