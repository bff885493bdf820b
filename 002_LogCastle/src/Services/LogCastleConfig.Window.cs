namespace LogCastle.Services;

public partial class LogCastleConfig
{
    // A zero width means no position was saved yet, so the window keeps its XAML size.
    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>
    /// Colours picked with the theme colour picker, newest first: CustomColors1 for the primary
    /// colour, CustomColors2 for the secondary one. ColorPalette adds them to the swatches.
    /// </summary>
    public List<string> CustomColors1 { get; set; } = new();
    public List<string> CustomColors2 { get; set; } = new();

    public bool YouTubeFeatureCardSeen { get; set; }
}
