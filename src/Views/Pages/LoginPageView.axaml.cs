/*
 * Login page code-behind that ties the view to LoginPageViewModel through ReactiveUI.
 */
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;

namespace Gml.Launcher.Views.Pages;

public partial class LoginPageView : ReactiveUserControl<LoginPageViewModel>
{
    public LoginPageView()
    {
        // An empty block still makes ReactiveUI track this view's activation, which view-model
        // activation relies on.
        this.WhenActivated(_ => { });
        InitializeComponent();
    }
}
