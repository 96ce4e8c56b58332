using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Gml.Dto.Profile;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// The profiles of a ProfilesListViewModel, one initial each; clicking one selects it.
/// </summary>
public class ServerListComponent : UserControl
{
    public ServerListComponent()
    {
        // Both bindings go through the DataContext, expected to be a ProfilesListViewModel. TwoWay
        // makes a click set SelectedProfile. A null profile or an empty name shows no letter.
        // Otherwise the first letter is upper-cased, so "north" shows "N". The template does not
        // recycle tiles.
        Content = new ListBox
        {
            Background = Brushes.Transparent,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Profiles"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedProfile") { Mode = BindingMode.TwoWay },
            ItemTemplate = new FuncDataTemplate<ProfileReadDto>((profile, _) => new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(0xFF202A27),
                [ToolTip.TipProperty] = profile?.Name,
                Child = new TextBlock
                {
                    Text = profile?.Name.Length > 0 ? profile.Name[..1].ToUpperInvariant() : "",
                    FontSize = 18,
                    FontWeight = FontWeight.ExtraBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }, false)
        };
    }
}
