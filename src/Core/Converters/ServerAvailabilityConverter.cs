/*
 * Converter that sums up a server list either as a brush, when the parameter is "color", or as a
 * translated status text.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Gml.Dto.Servers;

namespace Gml.Launcher.Core.Converters;

public sealed class ServerAvailabilityConverter : MarkupExtension, IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-enumerable value counts as having no servers.
        var servers = (value as IEnumerable<ServerReadDto>)?.ToArray();
        var hasServers = servers is { Length: > 0 };
        var anyOnline = hasServers && servers!.Any(server => server.IsOnline);

        if (parameter?.ToString() == "color")
        {
            // There are three fixed brushes, one each for no servers, at least one online, and all
            // offline.
            return Brush.Parse(!hasServers ? "#AEB6B8" : anyOnline ? "#52AC62" : "#AA0000");
        }

        // The text covers the same three states: available, unavailable, and offline for an empty
        // or missing list.
        if (hasServers)
            return anyOnline ? UiText.Translate("Королевство доступно") : UiText.Translate("Королевство недоступно");

        return UiText.Translate("Не в сети");
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }
}
