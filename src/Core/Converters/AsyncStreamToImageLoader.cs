/*
 * Loads a background image or GIF into a BackgroundComponent from the URL set through the attached
 * Source property. Each change of Source, and each reattachment to the visual tree, runs
 * LoadSelected. LoadSelected cancels the component's earlier request, checks the URL and then
 * waits on one gate shared by every component, so only one lookup, download and decode runs at a
 * time. Decoded assets live in a per-component BackgroundCache held in a weak table. Detaching
 * cancels the pending load and disposes the cached assets. LoadBackgroundAsync reads a temp-file
 * copy or downloads the file, then keeps GIF bytes as they are or decodes a Bitmap scaled down to
 * fit 1920x1080.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using L1.Avalonia.Gif.Decoding;
using Sentry;
using SkiaSharp;
using Gml.Launcher.Views.Components;

namespace Gml.Launcher.Core.Converters;

public class AsyncStreamToImageLoader
{
    /// <summary>
    /// Holds the background URL for a BackgroundComponent; the Changed handler hooked in the static
    /// constructor starts a load on each new value.
    /// </summary>
    public static readonly AttachedProperty<string?> SourceProperty =
         AvaloniaProperty.RegisterAttached<AsyncStreamToImageLoader, BackgroundComponent, string?>(
             "Source");

    private static readonly HttpClient Client = new();
    /// <summary>
    /// An initial count of 1 serializes loading across all components; LoadSelected releases it in
    /// its finally only if it actually got in.
    /// </summary>
    private static readonly SemaphoreSlim DecodeGate = new(1);
    /// <summary>
    /// A ConditionalWeakTable keeps each cache only while its component is alive, and CreateCache
    /// runs once per component, so the tree events are hooked once.
    /// </summary>
    private static readonly ConditionalWeakTable<BackgroundComponent, BackgroundCache> Caches = new();

    static AsyncStreamToImageLoader()
    {
        SourceProperty.Changed.AddClassHandler<BackgroundComponent>((sender, _) => LoadSelected(sender));
    }

    private static BackgroundCache CreateCache(BackgroundComponent sender)
    {
        var cache = new BackgroundCache();
        // Reattaching must reload, because detaching runs Release, which empties the cache and the
        // display.
        sender.DetachedFromVisualTree += (_, _) => Release(sender, cache);
        sender.AttachedToVisualTree += (_, _) => LoadSelected(sender);
        return cache;
    }

    /// <summary>
    /// Both display paths are cleared and the GIF stream is disposed, but the Bitmap is not: it
    /// still belongs to the cached asset.
    /// </summary>
    private static void ClearDisplay(BackgroundComponent sender, BackgroundCache cache)
    {
        sender.Source = null;
        sender.SourceStream = null;
        cache.Stream?.Dispose();
        cache.Stream = null;
        sender.Classes.Remove("Image");
        sender.Classes.Remove("Gif");
    }

    private static void Release(BackgroundComponent sender, BackgroundCache cache)
    {
        // The cancel comes first, so an in-flight LoadSelected stops at its next token check
        // instead of filling the cache after it was cleared.
        cache.Pending?.Cancel();
        cache.Pending = null;
        ClearDisplay(sender, cache);
        foreach (var asset in cache.Assets.Values)
        {
            asset.Dispose();
        }
        cache.Assets.Clear();
        cache.Current = null;
    }

    private sealed class BackgroundCache
    {
        public Dictionary<string, BackgroundAsset> Assets { get; } = new();
        public CancellationTokenSource? Pending;
        public string? Current;
        public Stream? Stream;
    }

    /// <summary>
    /// LoadBackgroundAsync sets exactly one of Image or Gif; only the Bitmap needs disposing.
    /// </summary>
    private sealed record BackgroundAsset(Bitmap? Image, byte[]? Gif) : IDisposable
    {
        public void Dispose() => Image?.Dispose();
    }

    /// <summary>
    /// The newest call wins. It cancels the previous request, whose wait or load then throws
    /// OperationCanceledException, and the filtered catch ignores it because that request's own
    /// token was cancelled.
    /// </summary>
    private static async void LoadSelected(BackgroundComponent sender)
    {
        var cache = Caches.GetValue(sender, CreateCache);
        cache.Pending?.Cancel();
        var request = new CancellationTokenSource();
        cache.Pending = request;
        BackgroundAsset? loaded = null;
        var entered = false;
        try
        {
            var url = GetSource(sender);
            // An empty or invalid URL clears the component rather than keeping the old background.
            if (string.IsNullOrEmpty(url) || !ValidateUrl(url))
            {
                Release(sender, cache);
                return;
            }

            // Waiting with the token lets a superseded request leave the queue without ever
            // holding the gate.
            await DecodeGate.WaitAsync(request.Token);
            entered = true;
            // This catches a cancel that arrives just as the gate is granted.
            request.Token.ThrowIfCancellationRequested();
            if (!cache.Assets.TryGetValue(url, out var asset))
            {
                // Evict everything but the displayed asset before loading a new one.
                foreach (var key in new List<string>(cache.Assets.Keys))
                {
                    // The displayed asset is kept, because sender.Source or the GIF stream still
                    // uses it while the new one loads.
                    if (key == cache.Current) continue;
                    cache.Assets[key].Dispose();
                    cache.Assets.Remove(key);
                }
                // Until the asset is added to the cache, loaded owns it, so the finally disposes
                // it if cancellation is seen first.
                loaded = await Task.Run(() => LoadBackgroundAsync(url, request.Token), request.Token);
                request.Token.ThrowIfCancellationRequested();
                asset = loaded;
                cache.Assets.Add(url, asset);
                loaded = null;
            }
            // The cache keeps at most the requested and the displayed asset. Example: showing A,
            // loading B leaves {A, B} with Current=B; a later load of C evicts A, then holds {B,
            // C}.
            foreach (var key in new List<string>(cache.Assets.Keys))
            {
                if (key == url || key == cache.Current) continue;
                cache.Assets[key].Dispose();
                cache.Assets.Remove(key);
            }
            ClearDisplay(sender, cache);
            var gif = asset.Gif;
            if (gif != null)
            {
                sender.Classes.Add("Gif");
                // A fresh read-only stream is built from the cached bytes on each display, because
                // ClearDisplay disposed the previous one.
                cache.Stream = new MemoryStream(gif, writable: false);
                sender.SourceStream = cache.Stream;
            }
            else
            {
                sender.Classes.Add("Image");
                sender.Source = asset.Image;
            }
            cache.Current = url;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A failed download or decode is reported, and the component keeps its old display,
            // since clearing happens only after the asset is ready.
            SentrySdk.CaptureException(ex);
        }
        finally
        {
            loaded?.Dispose();
            if (entered)
            {
                DecodeGate.Release();
            }
            // Pending is cleared only if no newer call has replaced it; otherwise the newer
            // request could no longer be cancelled.
            if (ReferenceEquals(cache.Pending, request))
            {
                cache.Pending = null;
            }
            request.Dispose();
        }
    }

    private static async Task<BackgroundAsset> LoadBackgroundAsync(string url, CancellationToken cancellation)
    {
        // The temp file is named after the URL's last segment, which ValidateUrl requires to be a
        // GUID, so the same URL reuses its disk copy. A zero-length file counts as missing.
        var filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).AbsolutePath));
        byte[] bytes;
        if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
        {
            bytes = await File.ReadAllBytesAsync(filePath, cancellation);
        }
        else
        {
            bytes = await Client.GetByteArrayAsync(url, cancellation);
            // Writing to a unique .part file and then moving it means the final path never holds a
            // half-written file; the finally deletes the part file if the move did not happen.
            var partial = filePath + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                await File.WriteAllBytesAsync(partial, bytes, cancellation);
                File.Move(partial, filePath, overwrite: true);
            }
            finally
            {
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
        }
        cancellation.ThrowIfCancellationRequested();

        using var detectionStream = new MemoryStream(bytes, writable: false);
        // Detection reads from the stream, so Position is reset afterwards.
        var isGif = GifDecoder.IsGifStream(detectionStream);
        detectionStream.Position = 0;
        // GIF bytes are kept as they are and not decoded as a Bitmap.
        return isGif ? new BackgroundAsset(null, bytes) : new BackgroundAsset(DecodeBackground(bytes), null);
    }

    /// <summary>
    /// SKCodec reads only the header for the size. scale = min(1, 1920/w, 1080/h). For example,
    /// 3840x2160 gives 0.5 and a width of 1920, 2560x1080 gives 0.75 and a width of 1920, and
    /// smaller images decode at full size. Unreadable data throws InvalidDataException.
    /// </summary>
    private static Bitmap DecodeBackground(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data) ?? throw new InvalidDataException("Unsupported background image.");
        var info = codec.Info;
        var scale = Math.Min(1, Math.Min((double)MaxWidth / info.Width, (double)MaxHeight / info.Height));
        using var stream = new MemoryStream(bytes, writable: false);
        if (scale >= 1) return new Bitmap(stream);
        // Max keeps the width positive: a 1x100000 image scales to 0.0108, which truncates to 0
        // and becomes 1.
        var width = Math.Max(1, (int)(info.Width * scale));
        // Bitmap.DecodeToWidth computes the height itself and keeps the aspect ratio.
        return Bitmap.DecodeToWidth(stream, width, BitmapInterpolationMode.HighQuality);
    }

    private const int MaxWidth = 1920;
    private const int MaxHeight = 1080;

    /// <summary>
    /// Only absolute http or https URLs whose last path segment parses as a GUID are accepted.
    /// </summary>
    private static bool ValidateUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return Guid.TryParse(Path.GetFileName(uri.AbsolutePath), out _);
        }
        return false;
    }

    public static void SetSource(BackgroundComponent obj, string value)
    {
        obj.SetValue(SourceProperty, value);
    }

    public static string? GetSource(BackgroundComponent obj)
    {
        return obj.GetValue(SourceProperty);
    }
}
