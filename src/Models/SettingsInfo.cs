namespace Gml.Launcher.Models;

/// <summary>
/// The player's settings, stored as one value and used by the next game start.
/// </summary>
public class SettingsInfo
{
    public int RamValue { get; set; } = 4096;
    public bool IsDynamicRamValue { get; set; } = true;
    public bool PreferDiscreteGpu { get; set; }
    public bool UseIpv4ForMinecraft { get; set; }
    public bool LogJavaGc { get; set; }
    public bool IsFullScreen { get; set; }
    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 720;
    public string Language { get; set; } = "ru";
}
