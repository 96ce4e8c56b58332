using Gml.Launcher.Models;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Keeps optional Java switches distinct from raw user JVM options.
/// </summary>
public static class JavaLaunchOptions
{
    /// <summary>
    /// Puts app-owned switches before arguments so an intentional duplicate in Minecraft JVM options can win.
    /// </summary>
    public static void Apply(System.Diagnostics.ProcessStartInfo start, SettingsInfo settings)
    {
        var switches = new List<string>(2);
        if (settings.UseIpv4ForMinecraft) switches.Add("-Djava.net.preferIPv4Stack=true");
        if (settings.LogJavaGc) switches.Add("-verbose:gc");
        // With no switch enabled, start is left untouched.
        if (switches.Count == 0) return;

        // With an empty ArgumentList the command line comes from Arguments, so the switches are
        // prefixed as text. Otherwise they are inserted at the front in their listed order.
        if (start.ArgumentList.Count == 0)
        {
            start.Arguments = string.Join(" ", switches) + " " + start.Arguments;
            return;
        }

        for (var index = 0; index < switches.Count; index++)
            start.ArgumentList.Insert(index, switches[index]);
    }
}
