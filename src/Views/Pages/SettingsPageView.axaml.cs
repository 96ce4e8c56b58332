/*
 * Code-behind for the settings page. It filters a text box down to digits, lets the user pick one
 * game folder and opens that folder in the system file manager. The picked path goes into the view
 * model's InstallationFolder and then into ChangeFolder. Both async handlers catch every
 * exception, send it to Sentry, print it, and queue a red "InvalidFolder" message that dismisses
 * after three seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Avalonia.VisualTree;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.ViewModels.Pages;
using GamerVII.Notification.Avalonia;
using ReactiveUI;
using Sentry;


namespace Gml.Launcher.Views.Pages;

public partial class SettingsPageView : ReactiveUserControl<SettingsPageViewModel>
{
    public SettingsPageView()
    {
        // The activation block is empty, so the view joins ReactiveUI activation without
        // registering anything to dispose.
        this.WhenActivated(_ => { });
        InitializeComponent();
    }

    private void OnTextInput(object? sender, TextChangedEventArgs e)
    {
        // Keeps only digits, so "a1 2b" becomes "12". A null Text becomes an empty string.
        if (sender is TextBox textBox)
            textBox.Text = new string(textBox.Text?.Where(char.IsDigit).ToArray() ?? []);
    }

    
    private async void OpenFileDialog(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The storage provider comes from the hosting window, so the handler does nothing
            // unless the view sits inside a MainWindow.
            if (this.GetVisualRoot() is not MainWindow mainWindow) return;
            var storageProvider = mainWindow.StorageProvider;

            var folder = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions()
            {
                AllowMultiple = false,
                Title = UiText.Translate("Выберите папку игры")
            });

            // This matches only a result with exactly one non-null folder. A cancelled picker
            // returns an empty list and nothing changes.
            if(folder is [{ } single]) // [{ } single] check if one element
            {
                var path = single.Path.LocalPath;
                
                // Any whitespace in the path, such as a space, throws and ends up in the catch's
                // error message.
                foreach (var symbol in path)
                {
                    if (char.IsWhiteSpace(symbol))
                        throw new Exception("Invalid folder name");
                }
                
                // The folder is set before ChangeFolder runs, so ChangeFolder sees the new path.
                ViewModel!.InstallationFolder = Path.GetFullPath(path);
                
                ViewModel?.ChangeFolder();
            }
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            Console.WriteLine(ex);
            
            ViewModel?.MainViewModel.Manager.CreateMessage(true, "#D03E3E",
                    ViewModel.LocalizationService.GetString("Error"),
                    ViewModel.LocalizationService.GetString("InvalidFolder"))
                .Dismiss().WithDelay(TimeSpan.FromSeconds(3d)).Queue();
        }
    }

    private async void OpenLocation(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A missing folder is created first. A null folder throws DirectoryNotFoundException,
            // which leads to the error message.
            if (!Directory.Exists(ViewModel!.InstallationFolder))
            {
                Directory.CreateDirectory(ViewModel!.InstallationFolder ?? throw new DirectoryNotFoundException());
            }
            // The launcher process is disposed without waiting for it. On any other platform
            // nothing opens.
            if (OperatingSystem.IsWindows())
            {
                Process.Start("explorer.exe", ViewModel!.InstallationFolder)?.Dispose();
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", ViewModel!.InstallationFolder)?.Dispose();
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start("xdg-open", ViewModel!.InstallationFolder)?.Dispose();
            }
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            Console.WriteLine(ex);
            
            ViewModel?.MainViewModel.Manager.CreateMessage(true, "#D03E3E",
                    ViewModel.LocalizationService.GetString("Error"),
                    ViewModel.LocalizationService.GetString("InvalidFolder"))
                .Dismiss().WithDelay(TimeSpan.FromSeconds(3d)).Queue();
        }
    }
}
