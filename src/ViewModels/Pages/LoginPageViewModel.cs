/*
 * Drives the sign-in page. The login and two-factor commands both run SignInAsync, which checks
 * the fields, calls the API client and picks the next state from the returned status. Success
 * stores the user and resets navigation to the overview page; a ban fills the ban card through the
 * IModalInfoVM members; a two-factor demand swaps the login form for the code panel. IsLoading,
 * and with it IsNotLoading, changes only around a request.
 */
using System.Reactive;
using System.Windows.Input;
using Gml.Client;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Interfaces.View.ModalInfo;
using ReactiveUI;

namespace Gml.Launcher.ViewModels.Pages;

public class LoginPageViewModel : PageViewModelBase, IModalInfoVM
{
    private string _login = "";
    private string _password = "";
    private string _twoFactorCode = "";
    private IReadOnlyList<string> _errorMessageText = [];
    private bool _isLoading;
    private bool _isTwoFactorPanelVisible;
    private bool _isVisibleOverlay;
    private string _reasonText = "";
    private string _banTimeText = "";

    public LoginPageViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
    {
        // LoginCommand sends no code. TwoFactorContinueCommand reads TwoFactorCode when it runs,
        // so it sends the latest typed code with the login and password still in the fields.
        LoginCommand = ReactiveCommand.CreateFromTask(() => SignInAsync(null));
        TwoFactorContinueCommand = ReactiveCommand.CreateFromTask(() => SignInAsync(TwoFactorCode));
        OtherAccountCommand = ReactiveCommand.Create(OtherAccount);
        OpenCommand = ReactiveCommand.Create<string?>(Open);
    }

    public string Login { get => _login; set => this.RaiseAndSetIfChanged(ref _login, value); }

    public string Password { get => _password; set => this.RaiseAndSetIfChanged(ref _password, value); }

    public string TwoFactorCode { get => _twoFactorCode; set => this.RaiseAndSetIfChanged(ref _twoFactorCode, value); }

    public IReadOnlyList<string> ErrorMessageText
    {
        get => _errorMessageText;
        set => this.RaiseAndSetIfChanged(ref _errorMessageText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        // IsNotLoading only mirrors this flag and has no backing field of its own, so its change
        // is raised here.
        set
        {
            this.RaiseAndSetIfChanged(ref _isLoading, value);
            this.RaisePropertyChanged(nameof(IsNotLoading));
        }
    }

    public bool IsNotLoading => !IsLoading;

    public bool IsTwoFactorPanelVisible
    {
        get => _isTwoFactorPanelVisible;
        // Both derived flags are raised here, so the form and the code panel swap in one change.
        set
        {
            this.RaiseAndSetIfChanged(ref _isTwoFactorPanelVisible, value);
            this.RaisePropertyChanged(nameof(TwoFactorVisible));
            this.RaisePropertyChanged(nameof(LoginFormVisible));
        }
    }

    public bool TwoFactorVisible => IsTwoFactorPanelVisible;

    public bool LoginFormVisible => !IsTwoFactorPanelVisible;

    public bool IsVisibleOverlay { get => _isVisibleOverlay; set => this.RaiseAndSetIfChanged(ref _isVisibleOverlay, value); }

    public string ReasonText { get => _reasonText; set => this.RaiseAndSetIfChanged(ref _reasonText, value); }

    public string BanTimeText { get => _banTimeText; set => this.RaiseAndSetIfChanged(ref _banTimeText, value); }

    public ReactiveCommand<Unit, Unit> LoginCommand { get; }

    public ReactiveCommand<Unit, Unit> TwoFactorContinueCommand { get; }

    public ReactiveCommand<Unit, Unit> OtherAccountCommand { get; }

    public ICommand OpenCommand { get; }

    public void NavigateToSite(string url) => Open(url);

    private async Task SignInAsync(string? twoFactorCode)
    {
        // This check runs for both commands before IsLoading is set, so an empty field never
        // starts a request.
        if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessageText = [UiText.Translate("Введите логин и пароль")];
            return;
        }

        ErrorMessageText = [];
        IsLoading = true;
        try
        {
            var result = await MainViewModel.ApiClient.SignInAsync(Login, Password, twoFactorCode);
            // Set from every result before the switch, so any status other than TwoFactorRequired
            // returns to the login form.
            IsTwoFactorPanelVisible = result.Status == AuthStatus.TwoFactorRequired;
            switch (result.Status)
            {
                case AuthStatus.Success:
                    // Stored before navigating, so the next start reads this user and opens the
                    // overview page directly.
                    await MainViewModel.Storage.SetAsync(MainWindowViewModel.UserKey, result.User);
                    MainViewModel.Navigate(new OverviewPageViewModel(MainViewModel, result.User!), true);
                    break;
                case AuthStatus.Banned:
                    ReasonText = result.Ban!.Reason;
                    BanTimeText = FormatBanTime(result.Ban);
                    IsVisibleOverlay = true;
                    break;
                case AuthStatus.TwoFactorRequired:
                    // Clears any earlier code, so the panel opens empty.
                    TwoFactorCode = "";
                    break;
                default:
                    ErrorMessageText = [result.Message];
                    break;
            }
        }
        catch (Exception exception)
        {
            // A failed request, such as one with no connection, also leaves the code panel.
            IsTwoFactorPanelVisible = false;
            ErrorMessageText = [UiText.Translate("Сервер недоступен") + ": " + exception.Message];
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Hides the ban card and clears every field and error. The two-factor panel keeps its state.
    /// </summary>
    private void OtherAccount()
    {
        IsVisibleOverlay = false;
        Login = "";
        Password = "";
        TwoFactorCode = "";
        ErrorMessageText = [];
    }
}
