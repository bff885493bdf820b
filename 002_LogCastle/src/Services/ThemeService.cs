using System.Windows;
using System.Windows.Media;

namespace LogCastle.Services;

/// <summary>
/// Sets the MaterialDesign-named brushes that the views ask for from the theme settings. They go
/// into the application resources, so dialogs and popups outside the main window get them too.
/// </summary>
public static class ThemeService
{
    public static void ApplyThemeToWindow(Window window, bool isDark, string primaryHex, string secondaryHex)
    {
        var primary = ParseOr(primaryHex, Color.FromRgb(0x3F, 0x51, 0xB5));
        var secondary = ParseOr(secondaryHex, Color.FromRgb(0xFF, 0x40, 0x81));
        var body = isDark ? Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xDD, 0, 0, 0);
        var card = isDark ? Color.FromRgb(0x42, 0x42, 0x42) : Colors.White;

        var res = Application.Current?.Resources ?? window.Resources;
        Set(res, "MaterialDesignBody", body);
        Set(res, "MaterialDesignBodyLight", isDark ? Color.FromArgb(0x89, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x89, 0, 0, 0));
        Set(res, "MaterialDesignPaper", isDark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        Set(res, "MaterialDesignDivider", isDark ? Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1F, 0, 0, 0));
        Set(res, "MaterialDesignCardBackground", card);
        Set(res, "MaterialDesign.Brush.Card.Background", card);
        Set(res, "MaterialDesignToolBarBackground", isDark ? Color.FromRgb(0x21, 0x21, 0x21) : Color.FromRgb(0xF5, 0xF5, 0xF5));
        // A Light colour zone is light in either theme.
        Set(res, "MaterialDesignLightBackground", Color.FromRgb(0xFA, 0xFA, 0xFA));
        Set(res, "PrimaryHueMidBrush", primary);
        Set(res, "MaterialDesign.Brush.Primary", primary);
        Set(res, "MaterialDesign.Brush.Primary.Light", Blend(primary, Colors.White, 0.35));
        Set(res, "MaterialDesign.Brush.Primary.Dark", Blend(primary, Colors.Black, 0.35));
        Set(res, "MaterialDesign.Brush.Secondary", secondary);
        Set(res, "MaterialDesign.Brush.Secondary.Light", Blend(secondary, Colors.White, 0.35));
        Set(res, "MaterialDesign.Brush.Secondary.Dark", Blend(secondary, Colors.Black, 0.35));
    }

    /// <summary>
    /// The text colour of chat cards: ColorConfigure's "Chat" colour, the one its previews paint
    /// message text with over the chat background it also sets.
    /// </summary>
    public static string GetCardFontColor() => App.Settings.GetColor("Chat");

    private static void Set(ResourceDictionary res, string key, Color color)
    {
        // A fresh frozen brush per apply: DynamicResource users pick up the replaced entry.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        res[key] = brush;
    }

    private static Color ParseOr(string hex, Color fallback)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex)!; }
        catch { return fallback; }
    }

    // Moves each channel the given share of the way towards the target, keeping the alpha.
    private static Color Blend(Color c, Color target, double amount) => Color.FromArgb(c.A,
        (byte)(c.R + (target.R - c.R) * amount),
        (byte)(c.G + (target.G - c.G) * amount),
        (byte)(c.B + (target.B - c.B) * amount));
}
