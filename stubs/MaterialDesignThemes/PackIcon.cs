// Stand-in for the MaterialDesignThemes package: an icon control that draws, in its Foreground,
// the Material.Icons path whose name is the name of its Kind, and nothing for a kind that
// Material.Icons has no path for.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    public PackIcon()
    {
        Width = 16;
        Height = 16;
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!Enum.TryParse<MaterialIconKind>(Kind.ToString(), out var kind)) return;
        var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(kind));
        // The icon paths are drawn on a 24 by 24 canvas.
        double scale = Math.Min(ActualWidth, ActualHeight) / 24.0;
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(Foreground, null, geometry);
        dc.Pop();
    }

    static PackIcon()
    {
        ForegroundProperty.OverrideMetadata(typeof(PackIcon),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
    }
}
