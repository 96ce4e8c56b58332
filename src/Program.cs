/*
 * Starts the desktop launcher. Before any UI, Main runs PrepareStartup, which can end the process
 * early in three cases: an update-worker run, a handled legacy-launcher run, or a failure to get
 * the instance mutex. Otherwise Avalonia starts and App shows a splash screen while its view model
 * initializes. App then swaps in the main window unless the user closed the splash first. The
 * mutex taken in PrepareStartup is held for the whole UI run and released in Main's finally block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using GamerVII.Notification.Avalonia;
using Gml.Launcher.Core.Extensions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Views.SplashScreen;
using Newtonsoft.Json;
using ReactiveUI;
using Sentry;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Threading;
using Gml.Client.Helpers;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Gml.Launcher;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        
        // Set after XAML loading, so this replaces any value the XAML gave the same key.
        var fontUri = $"avares://{typeof(App).Assembly.GetName().Name}/Assets/Fonts#Montserrat";
        Resources["ManropeFont"] = new FontFamily(fontUri);
    }
    
    /// <summary>
    /// Because this is async void, the base call below runs only after both awaits finish for a
    /// desktop lifetime, and their exceptions do not reach Main's catch.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var splashScreenViewModel = new Launcher.ViewModels.SplashScreenViewModel();
            var splashScreen = new SplashScreen { DataContext = splashScreenViewModel };
            
            desktop.MainWindow = splashScreen;

            var startupCancelled = false;
            // Closing the splash during startup sets this flag, and the main window is then never
            // shown.
            splashScreen.Closed += (_, _) => startupCancelled = true;

            await splashScreenViewModel.InitializeAsync();

            if (startupCancelled)
            {
                return;
            }

            var mainWindow = splashScreen.GetMainWindow();
            await mainWindow.RestoreWindowSizeAsync();
            
            // Checked again because the user can close the splash during the second await too.
            if (startupCancelled)
            {
                return;
            }

            // The main window is assigned and shown before the splash closes, so the app always
            // has an open window during the swap.
            desktop.MainWindow = mainWindow;

            mainWindow.Show();
            splashScreen.Close();
        }

        base.OnFrameworkInitializationCompleted();
    }
}

internal class Program
{
    /// <summary>
    /// Returns true only when the UI should start. On false, instance is null except in no case
    /// shown here.
    /// </summary>
    private static bool PrepareStartup(string[] args, out Mutex? instance)
    {
        instance = null;

        if (LauncherUpdater.TryRunUpdateWorker(args))
        {
            return false;
        }

        var installationDirectory = LegacyLauncherBridge.InstallationDirectory;
        try
        {
            // A throw here is logged and startup continues to the mutex step instead of aborting.
            if (LegacyLauncherBridge.TryRun(args, installationDirectory))
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            // Migration must not prevent recovery of an existing install.
            try
            {
                // Uses ApplicationData on Windows and the user profile elsewhere; lines are UTC
                // round-trip timestamps followed by the exception text.
                var logDirectory = Path.Combine(Environment.GetFolderPath(
                        OperatingSystem.IsWindows()
                            ? Environment.SpecialFolder.ApplicationData
                            : Environment.SpecialFolder.UserProfile),
                    "ElraRel", "logs");
                Directory.CreateDirectory(logDirectory);
                File.AppendAllText(Path.Combine(logDirectory, "launcher-migration.log"),
                    $"{DateTime.UtcNow:O} {ex}{Environment.NewLine}");
            }
            catch
            {
                // The logger is diagnostic only.
            }
        }

        instance = LegacyLauncherBridge.AcquireInstance(
            Path.Combine(installationDirectory, LegacyLauncherBridge.ExecutableName));
        // A null result means another instance holds the mutex, so this process exits without UI.
        if (instance == null)
        {
            return false;
        }
        
        InstalledLauncherShortcut.EnsureForCurrentInstallation();
        return true;
    }
    
    [STAThread]
    public static void Main(string[] args)
    {
        Mutex? instance = null;
        
        try
        {

            if (!PrepareStartup(args, out instance))
            {
                return;
            }

            // Sends errors left unhandled in ReactiveUI pipelines to Sentry instead of letting
            // ReactiveUI rethrow them.
            RxApp.DefaultExceptionHandler = Observer.Create<Exception>(GlobalExceptionHandler);

            BuildAvaloniaApp(args)
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
            Console.WriteLine(e);
        }
        finally
        {
            if (instance != null)
            {
                // The release runs on Main's thread, the same thread that got the mutex in
                // PrepareStartup.
                instance.ReleaseMutex();
                instance.Dispose();
            }
        }
    }

    private static void GlobalExceptionHandler(Exception exception)
    {
        SentrySdk.CaptureException(exception);
    }

    public static AppBuilder BuildAvaloniaApp(string[] args)
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .RegisterServices(args)
            .LogToTrace()
            .UseReactiveUI();
}
