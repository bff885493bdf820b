using System.Windows;
using System.Windows.Media;

namespace LogCastle.Helpers;

/// <summary>How an avatar badge looks for one style and name colour (see AvatarBrushFactory).</summary>
public sealed class AvatarAppearance
{
    public required Brush Fill { get; init; }
    public required CornerRadius CornerRadius { get; init; }
    public Geometry? Clip { get; init; }
    public required Brush ForegroundBrush { get; init; }
    public Brush? Stroke { get; init; }
    public double StrokeThickness { get; init; }
}
