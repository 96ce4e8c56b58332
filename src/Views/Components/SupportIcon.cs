using Avalonia.Media;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// The support glyph, a headset; callers bind its Stroke.
/// </summary>
public class SupportIcon : Avalonia.Controls.Shapes.Path
{
    /// <summary>
    /// Parsed once and shared by every SupportIcon instance.
    /// </summary>
    private static readonly Geometry Glyph =
        Geometry.Parse("M4 14 V11 A8 8 0 0 1 20 11 V14 M4 14 H7 V20 H4 Z M20 14 H17 V20 H20 Z M20 20 A4 4 0 0 1 16 23 H13");

    public SupportIcon()
    {
        Data = Glyph;
        StrokeThickness = 1.7;
        StrokeLineCap = PenLineCap.Round;
        StrokeJoin = PenLineJoin.Round;
        Width = 18;
        Height = 18;
        // Uniform scales the path to fit 18 by 18 without changing its proportions.
        Stretch = Stretch.Uniform;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
    }
}
