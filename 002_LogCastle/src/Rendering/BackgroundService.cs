using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LogCastle.Services;

namespace LogCastle.Rendering;

/// <summary>
/// Paints each tab's chat pane with the background saved by ColorConfigure (BrushType, BgColor,
/// the linear and radial gradient pairs, ImagePath, ImageStretch, Opacity), layered exactly as its
/// Background tab previews them: the image or main brush on the chat list, the colour
/// modifier of the Image* types on the pane behind it.
/// </summary>
public static class BackgroundService
{
    private static BitmapImage? s_image;

    /// <summary>
    /// Re-reads the background image from disk, so a changed file at the same path shows too.
    /// The bytes are loaded at once, so the file is not kept locked.
    /// </summary>
    public static void RefreshImage(SettingsService settings)
    {
        s_image = null;
        settings.ColorConfig.Colors.TryGetValue("ImagePath", out var path);
        if (string.IsNullOrEmpty(path) || path == "None") return;
        // Same rule as ColorConfigure: a path without a drive letter or UNC prefix is relative to
        // the settings folder.
        if (!Regex.IsMatch(path, @"^[a-zA-Z]:\\|^\\\\"))
            path = Path.Combine(settings.ColorConfig.ConfigFolder, path);
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.EndInit();
            bi.Freeze();
            s_image = bi;
        }
        catch { /* missing or unreadable file: the Image* types then show only their colour layer */ }
    }

    public static void ApplyToAllTabs(AppState state, Func<string, UserControl?> getUserControl)
    {
        var settings = App.Settings;
        var colors = settings.ColorConfig.Colors;
        // The image is loaded once and shared by every tab; OnSettingsConfigChanged reloads it
        // when the settings file changes.
        if (s_image == null) RefreshImage(settings);

        var (main, colorLayer) = BuildLayers(colors);
        foreach (var uid in state.CurrentTabs.Keys)
        {
            if (getUserControl(uid)?.FindName("icChat0a") is not ListBox list) continue;
            list.Background = main ?? Brushes.Transparent;
            switch (list.Parent)
            {
                case Panel panel: panel.Background = colorLayer; break;
                case Border border: border.Background = colorLayer; break;
            }
        }
    }

    private static (Brush? Main, Brush? ColorLayer) BuildLayers(IReadOnlyDictionary<string, string> c)
    {
        string? Get(string key) => c.TryGetValue(key, out var v) ? v : null;
        var type = Get("BrushType");
        Brush? main = null, colorLayer = null;
        switch (type)
        {
            case "Color": main = Solid(Get("BgColor")); break;
            case "Linear": main = Gradient(false, Get("BgLinearGradient1"), Get("BgLinearGradient2")); break;
            case "Radial": main = Gradient(true, Get("BgRadialGradient1"), Get("BgRadialGradient2")); break;
            case "ImageOnly":
            case "ImageColor":
            case "ImageLinear":
            case "ImageRadial":
                if (s_image != null)
                {
                    var ib = new ImageBrush(s_image);
                    if (Enum.TryParse(Get("ImageStretch"), out Stretch stretch)) ib.Stretch = stretch;
                    main = ib;
                }
                colorLayer = type switch
                {
                    "ImageColor" => Solid(Get("BgColor")),
                    "ImageLinear" => Gradient(false, Get("BgLinearGradient1"), Get("BgLinearGradient2")),
                    "ImageRadial" => Gradient(true, Get("BgRadialGradient1"), Get("BgRadialGradient2")),
                    _ => null,
                };
                break;
        }

        // The saved opacity goes on the main brush only, as in ColorConfigure; zero or unparsable
        // means the brush stays opaque.
        var raw = Get("Opacity");
        if (main != null && !string.IsNullOrWhiteSpace(raw)
            && double.TryParse(new string(raw.Where(ch => char.IsDigit(ch) || ch == '.').ToArray()),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity) && opacity > 0)
            main.Opacity = opacity;
        main?.Freeze();
        colorLayer?.Freeze();
        return (main, colorLayer);
    }

    private static SolidColorBrush? Solid(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!); }
        catch { return null; }
    }

    // Both ends must parse, or no gradient is drawn, as in ColorConfigure.
    private static GradientBrush? Gradient(bool radial, string? hex1, string? hex2)
    {
        if (Solid(hex1) is not { } a || Solid(hex2) is not { } b) return null;
        GradientBrush brush = radial ? new RadialGradientBrush() : new LinearGradientBrush();
        brush.GradientStops.Add(new GradientStop(a.Color, 0));
        brush.GradientStops.Add(new GradientStop(b.Color, 1));
        return brush;
    }
}
