using System.Windows;
using System.Windows.Media;

namespace LogCastle.Helpers;

/// <summary>
/// Builds the avatar badge look for each AvatarStyle from the sender's name colour. Badges come in
/// more than one size, so every shape is size-free: a round badge uses a corner radius larger than
/// any badge (WPF clamps it to half the side), and the hexagon is painted by a stretched brush.
/// </summary>
public static class AvatarBrushFactory
{
    private static readonly CornerRadius s_round = new(999);
    private static readonly CornerRadius s_squircle = new(8);

    public static AvatarAppearance Build(string nameColorHex, AvatarStyle style)
    {
        var color = Parse(nameColorHex);
        var onColor = Frozen(new SolidColorBrush(IsLight(color) ? Color.FromRgb(0x1A, 0x1A, 0x1A) : Colors.White));
        var solid = Frozen(new SolidColorBrush(color));

        return style switch
        {
            AvatarStyle.PastelTint => Round(Frozen(new SolidColorBrush(Mix(color, Colors.White, 0.6))), Frozen(new SolidColorBrush(Mix(color, Colors.Black, 0.35)))),
            AvatarStyle.HueShift => Round(Frozen(new LinearGradientBrush(color, ShiftHue(color, 40), 45)), onColor),
            AvatarStyle.Radial => Round(Frozen(new RadialGradientBrush(Mix(color, Colors.White, 0.45), color)), onColor),
            AvatarStyle.Ring => new AvatarAppearance
            {
                Fill = Frozen(new SolidColorBrush(Color.FromArgb(0x26, color.R, color.G, color.B))),
                CornerRadius = s_round,
                ForegroundBrush = solid,
                Stroke = solid,
                StrokeThickness = 2,
            },
            AvatarStyle.RingDark => new AvatarAppearance
            {
                Fill = Frozen(new SolidColorBrush(Mix(color, Colors.Black, 0.8))),
                CornerRadius = s_round,
                ForegroundBrush = solid,
                Stroke = solid,
                StrokeThickness = 2,
            },
            AvatarStyle.MonoInitial => Round(Frozen(new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A))), solid),
            AvatarStyle.Inverted => Round(Frozen(new SolidColorBrush(Colors.White)), IsLight(color) ? Frozen(new SolidColorBrush(Mix(color, Colors.Black, 0.45))) : solid),
            AvatarStyle.HalfBlock => Round(HalfBlock(color), onColor),
            AvatarStyle.Squircle => new AvatarAppearance { Fill = solid, CornerRadius = s_squircle, ForegroundBrush = onColor },
            AvatarStyle.Hexagon => new AvatarAppearance { Fill = Hexagon(color), CornerRadius = new CornerRadius(0), ForegroundBrush = onColor },
            _ => Round(solid, onColor),
        };
    }

    private static AvatarAppearance Round(Brush fill, Brush foreground) =>
        new() { Fill = fill, CornerRadius = s_round, ForegroundBrush = foreground };

    // The name colour on top, a darker shade below, split sharply in the middle.
    private static Brush HalfBlock(Color color)
    {
        var dark = Mix(color, Colors.Black, 0.35);
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        brush.GradientStops.Add(new GradientStop(color, 0));
        brush.GradientStops.Add(new GradientStop(color, 0.5));
        brush.GradientStops.Add(new GradientStop(dark, 0.5));
        brush.GradientStops.Add(new GradientStop(dark, 1));
        return Frozen(brush);
    }

    // A pointy-top hexagon on a 1 by 1 square, stretched over the whole badge; the corners outside
    // it stay transparent.
    private static Brush Hexagon(Color color)
    {
        var hex = Geometry.Parse("M0.5,0 L0.933,0.25 L0.933,0.75 L0.5,1 L0.067,0.75 L0.067,0.25 Z");
        var drawing = new GeometryDrawing(new SolidColorBrush(color), null, hex);
        // The fixed viewbox keeps the square around the hexagon, so its sides are not stretched out
        // to the badge edges.
        return Frozen(new DrawingBrush(drawing)
        {
            Viewbox = new Rect(0, 0, 1, 1),
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill,
        });
    }

    private static Color Parse(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.Gray; }
    }

    // The same perceived-brightness test as the keyword highlight: above 160 wants dark text.
    private static bool IsLight(Color c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 160;

    private static Color Mix(Color a, Color b, double amount) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * amount),
        (byte)Math.Round(a.G + (b.G - a.G) * amount),
        (byte)Math.Round(a.B + (b.B - a.B) * amount));

    private static Color ShiftHue(Color c, double degrees)
    {
        double r = c.R / 255.0, g = c.G / 255.0, b = c.B / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
        double h = d == 0 ? 0 : max == r ? 60 * (((g - b) / d) % 6) : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
        double s = max == 0 ? 0 : d / max;
        h = ((h + degrees) % 360 + 360) % 360;
        double x = max * s * (1 - Math.Abs(h / 60 % 2 - 1)), m = max - max * s, cc = max * s;
        var (r1, g1, b1) = (int)(h / 60) switch
        {
            0 => (cc, x, 0.0), 1 => (x, cc, 0.0), 2 => (0.0, cc, x),
            3 => (0.0, x, cc), 4 => (x, 0.0, cc), _ => (cc, 0.0, x),
        };
        return Color.FromRgb((byte)Math.Round((r1 + m) * 255), (byte)Math.Round((g1 + m) * 255), (byte)Math.Round((b1 + m) * 255));
    }

    private static T Frozen<T>(T brush) where T : Freezable
    {
        brush.Freeze();
        return brush;
    }
}
