/*
 * Registers the launcher's services in the Splat locator before the app starts and returns the
 * builder so the calls chain. The storage service is built lazily, on first request; the other
 * three are built at once.
 */
using Avalonia;
using Gml.Client;
using Gml.Launcher.Core.Services;
using Splat;

namespace Gml.Launcher.Core.Extensions;

public static class AppBuilderExtensions
{
    /// <summary>
    /// The backend's host, for the client and the server status.
    /// </summary>
    public const string ApiHost = "https://api.elrarel.ru";

    public static AppBuilder RegisterServices(this AppBuilder builder, string[] args)
    {
        // StorageService creates its directory and opens its database file, so that work waits
        // until something first resolves the storage service.
        Locator.CurrentMutable.RegisterLazySingleton<IStorageService>(() => new StorageService());
        Locator.CurrentMutable.RegisterConstant<ILocalizationService>(new ResourceLocalizationService());
        Locator.CurrentMutable.RegisterConstant(new GmlApiClient(ApiHost));
        Locator.CurrentMutable.RegisterConstant(new ServerStatusService(new Uri(ApiHost)));
        return builder;
    }
}
