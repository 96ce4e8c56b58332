/*
 * Avalonia user control whose constructor loads the layout defined in its paired markup file.
 */
using Avalonia.Controls;

namespace Gml.Launcher.Views.Components;

public partial class BanCard : UserControl
{
    public BanCard()
    {
        InitializeComponent();
    }
}
