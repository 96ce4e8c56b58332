/*
 * Shows a player head in an Image control when its attached UserUuid changes. Load escapes the
 * UUID into the request path and downloads with an eight-second timeout. It then decodes a Bitmap
 * and swaps it in through the UI dispatcher. Blank values leave the current image in place, and
 * any failure is dropped without changing the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.IO;
using System.Net.Http;

namespace Gml.Launcher.Core.Converters;

public sealed class AsyncUserHeadLoader : AvaloniaObject
{
    public static readonly AttachedProperty<string?> UserUuidProperty =
        AvaloniaProperty.RegisterAttached<AsyncUserHeadLoader, Image, string?>(
            "UserUuid"
        );

    public static void SetUserUuid(Image image, string? value)
    {
        image.SetValue(UserUuidProperty, value);
    }

    public static string? GetUserUuid(Image image)
    {
        return image.GetValue(UserUuidProperty);
    }

    static AsyncUserHeadLoader()
    {
        // Every change of the property, including back to an earlier value, starts a new request.
        UserUuidProperty.Changed.AddClassHandler<Image>(Load);
    }

    private static async void Load(Image target, AvaloniaPropertyChangedEventArgs args)
    {
        var uuid = args.GetNewValue<string?>();
        if (string.IsNullOrWhiteSpace(uuid))
            return;

        try
        {
            var apiHost = "https://api.elrarel.ru".TrimEnd('/');
            var requestUrl =
                apiHost + "/api/v1/integrations/texture/head/" + Uri.EscapeDataString(uuid);

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await http.GetAsync(requestUrl);
            response.EnsureSuccessStatusCode();

            var bytes = await response.Content.ReadAsByteArrayAsync();
            using var stream = new MemoryStream(bytes);
            var bitmap = new Bitmap(stream);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Responses can finish out of order: if the UUID changed meanwhile, the newer
                // request owns the control and this bitmap is disposed.
                if (GetUserUuid(target) == uuid)
                {
                    // The old source is disposed only after the new one is set, so the control
                    // never shows a disposed bitmap.
                    var old = target.Source;
                    target.Source = bitmap;
                    (old as IDisposable)?.Dispose();
                }
                else
                {
                    bitmap.Dispose();
                }
            });
        }
        catch (Exception)
        {
        }
    }
}
