using Gml.Dto.Mods;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// An optional mod with its file and the player's choice.
/// </summary>
public class ExternalModReadDto : ModReadDto
{
    public string FileName { get; set; } = "";

    public bool IsEnabled { get; set; }
}
