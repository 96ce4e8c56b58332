using System.Globalization;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Markup.Xaml;
using Strings = Gml.Launcher.Assets.Resources.Resources;

namespace Gml.Launcher.Core.Converters;

/// <summary>
/// Text written in Russian in the markup, shown in the current language and following its changes.
/// </summary>
public class UiText : MarkupExtension
{
    private static readonly BehaviorSubject<CultureInfo?> Language = new(Strings.Culture);

    private readonly string _text;

    static UiText()
    {
        // Resource names are case-insensitive, so a text and its capitals share one entry.
        Strings.ResourceManager.IgnoreCase = true;
    }

    public UiText(string text)
    {
        _text = text;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return Language.Select(_ => Translate(_text)).ToBinding();
    }

    /// <summary>
    /// The resources are keyed by the Russian text; Russian, the neutral language, has no entry and
    /// keeps the text as it is.
    /// </summary>
    public static string Translate(string text)
    {
        return Strings.ResourceManager.GetString(text, Strings.Culture) ?? text;
    }

    public static void SetLanguage(CultureInfo culture)
    {
        Strings.Culture = culture;
        Language.OnNext(culture);
    }
}
