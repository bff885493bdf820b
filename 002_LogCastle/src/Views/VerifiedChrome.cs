using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

/// <summary>The small verified check that follows a paired name, in the pairing's colour.</summary>
public static class VerifiedChrome
{
    public static UIElement Build(string colorHex)
    {
        var icon = new PackIcon
        {
            Kind = PackIconKind.CheckDecagram,
            Width = 13,
            Height = 13,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Verified",
        };
        try { icon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)); }
        catch { icon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MaterialDesign.Brush.Primary"); }
        return icon;
    }
}
