/*
 * Multi-value converter that returns a mod's description from the view model's optional mod
 * details, or a translated placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Gml.Dto.Mods;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Core.Converters;

public class ModsDescriptionConverter : MarkupExtension, IMultiValueConverter
{
    public override  object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The first binding value must be the mod and the last the view model. The key is the mod
        // name plus ".jar", so "Foo" looks up "Foo.jar". A missing entry falls through to the
        // placeholder.
        if (values.FirstOrDefault() is ModReadDto mod && values.LastOrDefault() is ModsPageViewModel viewModel)
        {
            if(viewModel.OptionalModsDetails.TryGetValue(mod.Name+".jar", out var optionalModDetail))
            {
                return optionalModDetail.Description;
            }
        }
        return UiText.Translate("Не указано");
    }
}
