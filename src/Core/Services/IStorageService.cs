namespace Gml.Launcher.Core.Services;

public interface IStorageService
{
    Task SetAsync<T>(string key, T value);

    /// <summary>
    /// Returns default when nothing is stored under the key.
    /// </summary>
    Task<T?> GetAsync<T>(string key);
}
