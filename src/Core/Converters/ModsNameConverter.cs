/*
 * Multi-value converter that gives an external mod its display name. It prefers a non-blank title
 * from the view model's optional mod details, and otherwise cleans the mod's Name. Both paths
 * strip a leading bracketed category.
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

public class ModsNameConverter : MarkupExtension, IMultiValueConverter
{
    public override  object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.FirstOrDefault() is ExternalModReadDto mod && values.LastOrDefault() is ModsPageViewModel viewModel)
        {
            // This lookup is keyed by FileName, while the fallback below uses Name.
            if(viewModel.OptionalModsDetails.TryGetValue(mod.FileName, out var optionalModDetail) && 
               !string.IsNullOrWhiteSpace(optionalModDetail.Title))
            {
                return RemoveCategoryFromBrackets(optionalModDetail.Title);
            }
        }
        // Without a mod, the translated placeholder also goes through cleaning.
        return GetCleanFileName((values.FirstOrDefault() as ExternalModReadDto)?.Name ?? UiText.Translate("Не указано"));
    }
    
    /// <summary>
    /// For example, "(T)Ab" has ')' at index 2 and returns "Ab". Names shorter than 4 characters,
    /// or "()xy" with ')' at index 1, come back unchanged.
    /// </summary>
    private string RemoveCategoryFromBrackets(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return name;
        if (name.StartsWith("(") && name.Length >= 4)
        {
            int closingBracketIndex = name.IndexOf(')');
            if (closingBracketIndex > 1 && closingBracketIndex < name.Length)
            {
                return name.Substring(closingBracketIndex + 1).Trim();
            }
        }
        return name;
    }
    
    private string GetCleanFileName(string fileName)
    {   
        if (string.IsNullOrWhiteSpace(fileName))
            return fileName;
            
        // Убираем расширение .jar
        fileName = fileName.Replace(".jar", "");
        
        // Убираем суффикс -optional-mod
        fileName = fileName.Replace("-optional-mod", "");
        
        // Убираем категорию из скобок
        return RemoveCategoryFromBrackets(fileName);
    }
}
