/*
 * Signs in through LoginPageViewModel against the environment's backend and checks the results of
 * each outcome: a stored session and the overview page, validation and server errors, a two-factor
 * prompt, and a ban overlay. Each test owns the Env returned by LoginAsync and disposes it.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Gml.Dto.User;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Tests;

public class SignInTests
{
    /// <summary>
    /// Builds an Env, pointed at the given host when one is passed, fills in the credentials and
    /// runs LoginCommand. The Env is returned undisposed, so the caller must dispose it.
    /// </summary>
    private static async Task<(Env, LoginPageViewModel)> LoginAsync(string login, string password, string? host = null)
    {
        var env = await Env.StartAsync(host: host);
        var page = env.Page<LoginPageViewModel>();
        (page.Login, page.Password) = (login, password);
        await page.LoginCommand.Execute();
        return (env, page);
    }

    [AvaloniaFact]
    public async Task PasswordSignInStoresSessionAndShowsOverview()
    {
        var (env, _) = await LoginAsync("player", "player123");
        // Tuple deconstruction cannot be combined with a using declaration, so disposal is
        // declared on its own line.
        using var _ = env;
        var stored = await env.Storage.GetAsync<UserAuthReadDto>(MainWindowViewModel.UserKey);
        Assert.Equal(("Player", "0f6c2a1e-5b7d-4c8e-9a31-2d4f6b8c0e11"), (stored?.Name, stored?.Uuid));
        // The token handed to the overview page must be the same one saved in storage.
        Assert.Equal(stored!.AccessToken, env.Page<OverviewPageViewModel>().User.AccessToken);
    }

    [AvaloniaTheory]
    [InlineData("", "player123", false, "Введите логин и пароль", 0)]
    [InlineData("player", "wrong", false, "Неверный логин или пароль", 1)]
    [InlineData("player", "player123", true, "Сервер недоступен: ", 1)]
    public async Task FailedSignInShowsMessageAndStaysOnLogin(string login, string password, bool down, string message, int requests)
    {
        // When the server is down, ClosedHost supplies an address that refuses connections.
        var (env, page) = await LoginAsync(login, password, down ? Env.ClosedHost() : null);
        using var _ = env;
        Assert.StartsWith(message, Assert.Single(page.ErrorMessageText));
        // An empty login is rejected before any request is made, so the count is 0. The other
        // cases make exactly one request. Either way, the loading flags are reset.
        Assert.Equal((requests, false, true), (env.Requests.Count, page.IsLoading, page.IsNotLoading));
        Assert.Same(page, env.Current);
        // A failed sign-in leaves the login page current and stores no session.
        Assert.Null(await env.Storage.GetAsync<UserAuthReadDto>(MainWindowViewModel.UserKey));
    }

    [AvaloniaFact]
    public async Task TwoFactorCodeIsAskedAndAWrongOneReturnsToTheForm()
    {
        var (env, page) = await LoginAsync("guard", "guard123");
        using var _ = env;
        // This account's password is accepted but needs a code, so the code panel replaces the
        // form.
        Assert.Equal((true, true, false), (page.IsTwoFactorPanelVisible, page.TwoFactorVisible, page.LoginFormVisible));
        page.TwoFactorCode = "000000";
        await page.TwoFactorContinueCommand.Execute();
        Assert.Equal((false, true), (page.IsTwoFactorPanelVisible, page.LoginFormVisible));
        Assert.Equal(["Неверный код подтверждения"], page.ErrorMessageText);
        // After a wrong code, LoginCommand must run again before a new code can be sent.
        await page.LoginCommand.Execute();
        page.TwoFactorCode = "123456";
        await page.TwoFactorContinueCommand.Execute();
        Assert.Equal("Guard", env.Page<OverviewPageViewModel>().User.Name);
    }

    [AvaloniaTheory]
    [InlineData("griefer", "griefer123", "Гриферство на сервере", "До ")]
    [InlineData("cheater", "cheater123", "Использование читов", "Навсегда")]
    public async Task BannedAccountShowsOverlayUntilAnotherAccountIsChosen(string login, string password, string reason, string time)
    {
        var (env, page) = await LoginAsync(login, password);
        using var _ = env;
        Assert.Equal((true, reason), (page.IsVisibleOverlay, page.ReasonText));
        // Each ban text starts with its expected prefix. The date check below distinguishes the
        // timed ban from the permanent one.
        Assert.StartsWith(time, page.BanTimeText);
        Assert.Equal(time == "До ", page.BanTimeText.Contains("2099"));
        await page.OtherAccountCommand.Execute();
        // OtherAccountCommand hides the overlay and clears both fields, and no session is saved
        // for a banned account.
        Assert.Equal((false, "", ""), (page.IsVisibleOverlay, page.Login, page.Password));
        Assert.Null(await env.Storage.GetAsync<UserAuthReadDto>(MainWindowViewModel.UserKey));
    }
}
