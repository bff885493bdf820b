// Stand-in for the MaterialDesignThemes package: the colour-zone mode of a control, kept as an
// attached property so the mode that the code sets can be read back. The package's styles paint
// the zone; here LogCastle's MainWindow does, from the mode it reads.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public enum ColorZoneMode
{
    Standard,
    Inverted,
    PrimaryLight,
    PrimaryMid,
    PrimaryDark,
    SecondaryLight,
    SecondaryMid,
    SecondaryDark,
    Light,
    Dark,
}

public static class ColorZoneAssist
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.RegisterAttached(
        "Mode", typeof(ColorZoneMode), typeof(ColorZoneAssist),
        new FrameworkPropertyMetadata(ColorZoneMode.Standard, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetMode(DependencyObject element, ColorZoneMode mode) => element.SetValue(ModeProperty, mode);

    public static ColorZoneMode GetMode(DependencyObject element) => (ColorZoneMode)element.GetValue(ModeProperty);
}
