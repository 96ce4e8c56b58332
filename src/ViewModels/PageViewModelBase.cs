using System.Diagnostics;
using Gml.Dto.User;
using Gml.Launcher.Core.Converters;
using ReactiveUI;

namespace Gml.Launcher.ViewModels;

/// <summary>
/// A page shown in the main window's router.
/// </summary>
public abstract class PageViewModelBase : ReactiveObject, IRoutableViewModel
{
    protected PageViewModelBase(MainWindowViewModel mainViewModel)
    {
        MainViewModel = mainViewModel;
    }

    public MainWindowViewModel MainViewModel { get; }

    public string UrlPathSegment => GetType().Name;

    public IScreen HostScreen => MainViewModel;

    /// <summary>
    /// Opens a URL or folder with the system's opener, the way the settings page opens the game folder.
    /// </summary>
    public static void Open(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            Process.Start("explorer.exe", target)?.Dispose();
        }
        else if (OperatingSystem.IsMacOS())
        {
            Process.Start("open", target)?.Dispose();
        }
        else if (OperatingSystem.IsLinux())
        {
            Process.Start("xdg-open", target)?.Dispose();
        }
    }

    protected static string FormatBanTime(BanInfoReadDto ban)
    {
        return ban.Until is { } until
            ? UiText.Translate("До") + " " + until.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            : UiText.Translate("Навсегда");
    }
}
