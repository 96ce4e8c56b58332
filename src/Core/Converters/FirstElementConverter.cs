/*
 * Binding converter that returns the first item of any enumerable value, or null when the value is
 * empty or not enumerable. ProvideValue returns the converter itself, so markup can use it without
 * declaring a resource.
 */
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace Gml.Launcher.Core.Converters;

public class FirstElementConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is IEnumerable items ? items.Cast<object?>().FirstOrDefault() : null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
