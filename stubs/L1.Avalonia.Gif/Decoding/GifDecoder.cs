// Stand-in for the GIF-playing control library, which can't be had here: GIF detection and
// decoding of all frames, with their delays, through SkiaSharp.
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace L1.Avalonia.Gif.Decoding;

public static class GifDecoder
{
    // Reads from the current position; true when the stream starts with "GIF87a" or "GIF89a".
    public static bool IsGifStream(Stream stream)
    {
        var header = new byte[6];
        if (stream.ReadAtLeast(header, 6, throwOnEndOfStream: false) < 6) return false;
        var text = System.Text.Encoding.ASCII.GetString(header);
        return text is "GIF87a" or "GIF89a";
    }

    // Decodes every frame from the current position; delays of 10 ms or less count as 100 ms.
    public static List<(Bitmap Frame, TimeSpan Delay)> DecodeFrames(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        using var data = SKData.CreateCopy(copy.ToArray());
        using var codec = SKCodec.Create(data);
        var result = new List<(Bitmap, TimeSpan)>();
        if (codec == null) return result;
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var infos = codec.FrameInfo;
        var pixels = new SKBitmap[Math.Max(1, codec.FrameCount)];
        try
        {
            for (var i = 0; i < pixels.Length; i++)
            {
                var required = i < infos.Length ? infos[i].RequiredFrame : -1;
                var bitmap = required >= 0 ? pixels[required].Copy() : new SKBitmap(info);
                if (required < 0) bitmap.Erase(SKColors.Transparent);
                pixels[i] = bitmap;
                codec.GetPixels(info, bitmap.GetPixels(), new SKCodecOptions(i, required));
                var ms = i < infos.Length ? infos[i].Duration : 0;
                result.Add((new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, bitmap.GetPixels(),
                        new PixelSize(info.Width, info.Height), new Vector(96, 96), bitmap.RowBytes),
                    TimeSpan.FromMilliseconds(ms <= 10 ? 100 : ms)));
            }
        }
        finally
        {
            foreach (var bitmap in pixels) bitmap?.Dispose();
        }
        return result;
    }
}
