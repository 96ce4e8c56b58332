namespace Gml.Launcher.Core.Services;

/// <summary>
/// The per-application GPU preference store that JavaGraphicsPreference changes.
/// </summary>
public interface IAppGraphicsPreferences
{
    string? Read(string executable);

    void Write(string executable, string value);

    void Remove(string executable);
}
