/*
 * Code-behind for a reactive user control bound to ModsPageViewModel that builds its layout from
 * XAML when constructed.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;

namespace Gml.Launcher.Views.Pages;

public partial class ModsPageView : ReactiveUserControl<ModsPageViewModel>
{
    public ModsPageView()
    {
        this.WhenActivated(disposables =>
        {
        });

        // Builds the control's visual content from its matching XAML markup.
        AvaloniaXamlLoader.Load(this);
    }
}
