/*
 * Covers launcher start-up: the first page depends on a stored session, the splash screen applies
 * the stored language and checks for updates, and the window size is saved and restored. It also
 * checks the single-instance lock per installation path, and handing off to an installed launcher
 * executable.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views;
using Splat;

namespace Gml.Launcher.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task MainWindowOpensOnLoginOrOnOverviewWithStoredSession()
    {
        using var anonymous = await Env.StartAsync();
        // The result is unused, so the call itself serves as the check that the login page is
        // showing.
        anonymous.Page<LoginPageViewModel>();
        using var signedIn = await Env.StartAsync("player:player123");
        Assert.Equal("player", signedIn.Page<OverviewPageViewModel>().User.Name);
        // With a stored session the overview is the only stack entry, with no login page
        // underneath.
        Assert.Single(signedIn.Main.Router.NavigationStack);
    }

    [Fact]
    public async Task SplashAppliesStoredLanguageAndChecksForUpdate()
    {
        using var env = await Env.StartAsync();
        await env.Storage.SetAsync(SettingsPageViewModel.SettingsKey, new SettingsInfo { Language = "en" });
        var splash = new SplashScreenViewModel(env.Storage, env.Client);
        try
        {
            await splash.InitializeAsync();
            // The English status shows the stored "en" language was applied, and the single
            // request is the update check.
            Assert.Equal(("Loading", 1), (splash.Status, env.Requests.Count));
        }
        finally
        {
            UiText.SetLanguage(CultureInfo.GetCultureInfo("ru"));
        }
    }

    [AvaloniaFact]
    public async Task WindowSizeComesBackWhenValid()
    {
        using var temp = new Temp();
        var storage = new StorageService(temp.Dir);
        // MainWindow reads storage through Splat's Locator. The test registers its own storage and
        // unregisters it in finally.
        Locator.CurrentMutable.RegisterConstant<IStorageService>(storage);
        try
        {
            var window = new MainWindow();
            window.Show();
            (window.Width, window.Height) = (1200, 700);
            Dispatcher.UIThread.RunJobs();
            // Closing the window saves its 1200 by 700 size for the next window to read.
            window.Close();
            var next = new MainWindow();
            await next.RestoreWindowSizeAsync();
            Assert.Equal((1200d, 700d), (next.Width, next.Height));
            await storage.SetAsync("LauncherWindowSize", new[] { 800d, 700d });
            next = new MainWindow();
            await next.RestoreWindowSizeAsync();
            // A stored 800 by 700 is not used, and the window falls back to 1000 by 620.
            Assert.Equal((1000d, 620d), (next.Width, next.Height));
        }
        finally
        {
            Locator.CurrentMutable.UnregisterCurrent(typeof(IStorageService));
        }
    }

    [Fact]
    public void SecondCopyOfTheSameInstallationGetsNoInstance()
    {
        // A fresh GUID folder keeps this lock name from clashing with other runs.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "ElraRel");
        using var first = LegacyLauncherBridge.AcquireInstance(path);
        Assert.NotNull(first);
        bool? second = null, other = null;
        // A second thread is needed because a Mutex can be re-entered by the thread that owns it.
        // The same path must then be refused, while a different path succeeds and is released on
        // that thread.
        var thread = new Thread(() =>
        {
            using var copy = LegacyLauncherBridge.AcquireInstance(path);
            second = copy is not null;
            using var elsewhere = LegacyLauncherBridge.AcquireInstance(path + "-other");
            other = elsewhere is not null;
            elsewhere?.ReleaseMutex();
        });
        thread.Start();
        thread.Join();
        Assert.Equal((false, true), (second, other));
        // The main thread owns the first mutex, so only it can release it.
        first.ReleaseMutex();
    }

    [Fact]
    public async Task OlderCopyHandsOverToInstalledLauncherOnlyWhenItExists()
    {
        using var temp = new Temp();
        // With no installed executable in the folder, no hand-off happens.
        Assert.False(LegacyLauncherBridge.TryRun(["--x"], temp.Dir));
        var installed = temp[LegacyLauncherBridge.ExecutableName];
        // The script writes its arguments to a temp file and then renames it, so the file appears
        // complete in one step. Mode 0b111_101_101 is rwxr-xr-x.
        File.WriteAllText(installed, $"#!/bin/sh\necho \"$@\" > '{temp["args"]}.tmp' && mv '{temp["args"]}.tmp' '{temp["args"]}'\n");
        File.SetUnixFileMode(installed, (UnixFileMode)0b111_101_101);
        Assert.True(LegacyLauncherBridge.TryRun(["--minimized", "a b"], temp.Dir));
        // TryRun does not wait for the started process, so the test polls for its output.
        await Env.Until(() => File.Exists(temp["args"]));
        Assert.Equal("--minimized a b\n", File.ReadAllText(temp["args"]));
    }
}
