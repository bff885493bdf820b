using System.Collections.ObjectModel;
using LogCastle.Services;

namespace LogCastle.Rendering;

/// <summary>
/// The theme swatches of the left drawer: the Material hues plus the user's own picked colours.
/// The swatch panels are bound to these collections, so a re-seed shows up without a rebuild.
/// </summary>
public static class ColorPalette
{
    private static readonly string[] s_primaryHues =
    {
        "#F44336", "#E91E63", "#9C27B0", "#673AB7", "#3F51B5", "#2196F3", "#03A9F4", "#00BCD4", "#009688",
        "#4CAF50", "#8BC34A", "#CDDC39", "#FFC107", "#FF9800", "#FF5722", "#795548", "#9E9E9E", "#607D8B",
    };

    private static readonly string[] s_secondaryHues =
    {
        "#FF5252", "#FF4081", "#E040FB", "#7C4DFF", "#536DFE", "#448AFF", "#40C4FF", "#18FFFF",
        "#64FFDA", "#69F0AE", "#B2FF59", "#EEFF41", "#FFFF00", "#FFD740", "#FFAB40", "#FF6E40",
    };

    public static ObservableCollection<string> Primary { get; } = new();
    public static ObservableCollection<string> Secondary { get; } = new();

    /// <summary>
    /// Rebuilds both collections from the built-in hues and the persisted custom-colour lists, so
    /// a colour picked (or hand-edited into the settings file) becomes a swatch. The current
    /// theme colours are kept too, so the active colour always has a swatch.
    /// </summary>
    public static void SeedFromSettings(AppState state, SettingsService settings)
    {
        var cfg = settings.Config;
        Seed(Primary, s_primaryHues, cfg.CustomColors1, cfg.PrimaryColor);
        Seed(Secondary, s_secondaryHues, cfg.CustomColors2, cfg.SecondaryColor);
    }

    private static void Seed(ObservableCollection<string> target, string[] hues, IEnumerable<string> custom, string current)
    {
        target.Clear();
        foreach (var hex in hues.Concat(custom).Append(current))
        {
            // Case-insensitive, so "#ff4081" and "#FF4081" give one swatch.
            if (!string.IsNullOrWhiteSpace(hex) && !target.Contains(hex, StringComparer.OrdinalIgnoreCase))
                target.Add(hex);
        }
    }
}
