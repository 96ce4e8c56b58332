/*
 * Binding converter that is true when the value is an enumerable with at least one item, and false
 * for null, non-enumerable or empty values. Only one MoveNext is made, and ProvideValue returns
 * the converter itself for markup.
 */
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace Gml.Launcher.Core.Converters;

public class HasElementsConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is IEnumerable items && items.GetEnumerator().MoveNext();
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
