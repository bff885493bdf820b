using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LogCastle.Views;

public static class ToolbarForeground
{
    // Returns the WCAG 2.1 relative luminance of a WPF colour (0 = black, 1 = white).
    public static double GetLuminance(Color c)
    {
        static double Linearise(double ch)
        {
            double n = ch / 255.0;
            // Uses the 0.03928 threshold; e.g. channel 128 gives n≈0.502 and a linear value of
            // about 0.216.
            return n <= 0.03928
                ? n / 12.92
                : Math.Pow((n + 0.055) / 1.055, 2.4);
        }

        // Weights sum to 1, so white returns 1.0 and black returns 0.0.
        return 0.2126 * Linearise(c.R)
             + 0.7152 * Linearise(c.G)
             + 0.0722 * Linearise(c.B);
    }

    // Maps a ColorZoneMode name string to the corresponding MaterialDesign text-brush resource key.
    public static string GetForegroundResourceKey(string colorZoneMode) => colorZoneMode switch
    {
        "PrimaryDark"   or "PrimaryMid"   => "MaterialDesign.Brush.Primary.Light",
        "PrimaryLight"                    => "MaterialDesign.Brush.Primary.Dark",
        "SecondaryDark" or "SecondaryMid" => "MaterialDesign.Brush.Secondary.Light",
        "SecondaryLight"                  => "MaterialDesign.Brush.Secondary.Dark",
        _                                 => "MaterialDesign.Brush.Primary",
    };

    // Maps a ColorZoneMode name string to the brush resource that fills a zone of that mode, as the
    // package's colour zones do; other modes keep the toolbar's own background.
    public static string GetBackgroundResourceKey(string colorZoneMode) => colorZoneMode switch
    {
        "PrimaryLight"   => "MaterialDesign.Brush.Primary.Light",
        "PrimaryMid"     => "MaterialDesign.Brush.Primary",
        "PrimaryDark"    => "MaterialDesign.Brush.Primary.Dark",
        "SecondaryLight" => "MaterialDesign.Brush.Secondary.Light",
        "SecondaryMid"   => "MaterialDesign.Brush.Secondary",
        "SecondaryDark"  => "MaterialDesign.Brush.Secondary.Dark",
        "Light"          => "MaterialDesignLightBackground",
        _                => "MaterialDesignToolBarBackground",
    };

    // Explicitly sets the foreground on the title-bar controls to match the colour zone mode.
    public static void Apply(Window window, string colorZoneMode)
    {
        var foregroundKey = GetForegroundResourceKey(colorZoneMode);

        foreach (var name in new[] { "btnForeground", "popEmotes", "GifPopupBox", "GifTextBlock" })
        {
            // Elements that are absent from the window are skipped without error.
            if (window.FindName(name) is FrameworkElement fe)
                fe.SetResourceReference(Control.ForegroundProperty, foregroundKey);
        }
    }

    // Same treatment for the inner icon tabs inside each chat log tab.
    public static void ApplyInnerTabs(UserControl uc, string colorZoneMode)
    {
        var foregroundKey = GetForegroundResourceKey(colorZoneMode);

        foreach (var name in new[] { "imgChat0a", "blockChat0a", "imgWhisper0b", "blockWhisper0b", "imgAdmin0c", "blockAdmin0c" })
        {
            if (uc.FindName(name) is FrameworkElement fe)
                fe.SetResourceReference(Control.ForegroundProperty, foregroundKey);
        }
    }
}
