using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using L1.Avalonia.Gif;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// Fills the page with the profile's background: a picture in Source or a GIF in SourceStream, as
/// AsyncStreamToImageLoader sets them with the class Image or Gif.
/// </summary>
public class BackgroundComponent : UserControl
{
    public static readonly StyledProperty<IImage?> SourceProperty =
        AvaloniaProperty.Register<BackgroundComponent, IImage?>(nameof(Source));

    public static readonly StyledProperty<Stream?> SourceStreamProperty =
        AvaloniaProperty.Register<BackgroundComponent, Stream?>(nameof(SourceStream));

    public BackgroundComponent()
    {
        ClipToBounds = true;
        var image = new Image { Stretch = Stretch.UniformToFill, [!Image.SourceProperty] = this[!SourceProperty] };
        var gif = new GifImage { Stretch = Stretch.UniformToFill, [!GifImage.SourceStreamProperty] = this[!SourceStreamProperty] };
        Content = new Panel { Children = { image, gif } };
        Classes.CollectionChanged += (_, _) =>
        {
            image.IsVisible = Classes.Contains("Image");
            gif.IsVisible = Classes.Contains("Gif");
        };
    }

    public IImage? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public Stream? SourceStream
    {
        get => GetValue(SourceStreamProperty);
        set => SetValue(SourceStreamProperty, value);
    }
}
