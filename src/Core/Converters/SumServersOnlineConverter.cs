/*
 * Converter that shows the total online player count of the available servers as text, or a dash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Gml.Dto.Servers;

namespace Gml.Launcher.Core.Converters;

public class SumServersOnlineConverter : MarkupExtension, IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only an actual List<ServerReadDto> is summed; any other value, or an empty list, gives a
        // dash.
        if (value is List<ServerReadDto> items)
        {
            if (items.Count > 0)
            {
                // A server counts only if it is online and reports a count. For example, online
                // with 5, online with null and offline with 7 give "5"; if none qualify, the
                // result is a dash.
                var onlineServers = items
                    .Where(c => c.IsOnline && c.Online != null)
                    .ToArray();

                if (onlineServers.Length != 0)
                    return onlineServers.Sum(c => c.Online!.Value).ToString();
                return "—";
            }
            return "—";
        }
        return "—";
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        return "0";
    }

    public override  object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }
}
