/*
 * Maps each page view model to a new view bound to it, chosen by the model's runtime type. The
 * contract is ignored, and any other model yields null, so the router gets no view for it.
 */
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.Pages;
using ReactiveUI;

namespace Gml.Launcher.Core.Helpers;

/// <summary>
/// Gives each page view model its view.
/// </summary>
public class AppViewLocator : IViewLocator
{
    public IViewFor? ResolveView<T>(T? viewModel, string? contract = null) => viewModel switch
    {
        LoginPageViewModel page => new LoginPageView { ViewModel = page },
        OverviewPageViewModel page => new OverviewPageView { ViewModel = page },
        ModsPageViewModel page => new ModsPageView { ViewModel = page },
        SettingsPageViewModel page => new SettingsPageView { ViewModel = page },
        _ => null
    };
}
