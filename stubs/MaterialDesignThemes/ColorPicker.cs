// Stand-in for the MaterialDesignThemes package: a colour surface on which a press and a drag pick
// a colour. Hue runs from left to right; the upper half runs from white to the full hue and the
// lower half from the full hue to black.
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class ColorPicker : FrameworkElement
{
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Color), typeof(ColorPicker),
        new FrameworkPropertyMetadata(Colors.White,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    private static readonly Brush s_hueBrush = CreateHueBrush();

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    // Class handlers run before the handlers that callers add, so Color already holds the picked
    // colour when their PreviewMouseDown and PreviewMouseMove handlers read it.
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseDown(e);
        if (e.ChangedButton != MouseButton.Left) return;
        CaptureMouse();
        Pick(e.GetPosition(this));
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            Pick(e.GetPosition(this));
    }

    protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseUp(e);
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    private void Pick(Point p)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        double hue = Math.Clamp(p.X / ActualWidth, 0, 1) * 360;
        double y = Math.Clamp(p.Y / ActualHeight, 0, 1);
        double saturation = y < 0.5 ? y * 2 : 1;
        double value = y < 0.5 ? 1 : 1 - (y - 0.5) * 2;
        Color = FromHsv(hue, saturation, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(s_hueBrush, null, rect);
        var shade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        shade.GradientStops.Add(new GradientStop(Colors.White, 0));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.5));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.5));
        shade.GradientStops.Add(new GradientStop(Colors.Black, 1));
        dc.DrawRectangle(shade, null, rect);

        // The marker shows where the current colour lies on the surface.
        var (h, s, v) = ToHsv(Color);
        double x = h / 360 * ActualWidth;
        double yPos = (s < 1 ? s / 2 : 0.5 + (1 - v) / 2) * ActualHeight;
        dc.DrawEllipse(null, new Pen(Brushes.White, 2), new Point(x, yPos), 6, 6);
        dc.DrawEllipse(null, new Pen(Brushes.Black, 1), new Point(x, yPos), 7.5, 7.5);
    }

    private static Brush CreateHueBrush()
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        for (int i = 0; i <= 6; i++)
            brush.GradientStops.Add(new GradientStop(FromHsv(i * 60 % 360, 1, 1), i / 6.0));
        brush.Freeze();
        return brush;
    }

    private static Color FromHsv(double h, double s, double v)
    {
        double c = v * s;
        double x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        double m = v - c;
        (double r, double g, double b) = (int)(h / 60) switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    private static (double H, double S, double V) ToHsv(Color color)
    {
        double r = color.R / 255.0, g = color.G / 255.0, b = color.B / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double delta = max - min;
        double h = delta == 0 ? 0
            : max == r ? 60 * ((g - b) / delta % 6)
            : max == g ? 60 * ((b - r) / delta + 2)
            : 60 * ((r - g) / delta + 4);
        if (h < 0) h += 360;
        return (h, max == 0 ? 0 : delta / max, max);
    }
}
