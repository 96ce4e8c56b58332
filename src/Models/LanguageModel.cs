/*
 * Pairs a display name with the culture it stands for.
 */
using System.Globalization;

namespace Gml.Launcher.Models;

public record LanguageModel(string Name, CultureInfo Culture);
