using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// The launcher's logo at the given size.
/// </summary>
public class LogoComponent : UserControl
{
    /// <summary>
    /// Without a set value, the logo is 48 by 48.
    /// </summary>
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<LogoComponent, double>(nameof(Size), 48);

    public LogoComponent()
    {
        // The bitmap opens when the control is constructed, so a missing asset throws there. Width
        // and height both follow Size, so the logo stays square.
        Content = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://ElraRel/Assets/Images/crown.png"))),
            [!WidthProperty] = this[!SizeProperty],
            [!HeightProperty] = this[!SizeProperty]
        };
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }
}
