/*
 * Markup-extension converter that maps a mod's enabled flag to one of two hover brushes from
 * application resources.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Gml.Launcher.Core.Converters;

public class ModEnabledToBorderBrushConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // True gives the primary hover brush. False, a non-bool value or a target type other than
        // IBrush gives the secondary one, and a missing resource or application gives null.
        if (value is bool isEnabled && targetType == typeof(IBrush))
        {
            return isEnabled 
                ? Application.Current?.FindResource("PrimaryColorHover") as IBrush 
                : Application.Current?.FindResource("SecondaryColorHover") as IBrush;
        }
        return Application.Current?.FindResource("SecondaryColorHover") as IBrush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The converter is one-way only.
        throw new NotSupportedException();
    }
}
