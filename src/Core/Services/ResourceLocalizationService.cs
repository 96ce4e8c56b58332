/*
 * Looks up localized text by key through the generated resource manager and its current culture,
 * throwing when no Avalonia application is running or the key has no entry.
 */
using Gml.Launcher.Assets.Resources;

namespace Gml.Launcher.Core.Services;

public class ResourceLocalizationService : ILocalizationService
{
    public string GetString(string key)
    {
        if (Avalonia.Application.Current is null)
            throw new ArgumentException($"Key '{key}' not found in resources");

        return TryGetLocalizedString(key) ?? throw new Exception($"Resource \"{key}\" not found");
    }

    private static string? TryGetLocalizedString(string key)
    {
        return Resources.ResourceManager.GetString(key, Resources.Culture);
    }
}
