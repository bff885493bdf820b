namespace LogCastle.Services;

/// <summary>
/// The settings saved in LogCastleSettingsv2.json. Other areas add their members in partial files
/// named LogCastleConfig.&lt;Area&gt;.cs.
/// </summary>
public partial class LogCastleConfig
{
    // Theme
    public bool IsDarkTheme { get; set; } = true;
    public string PrimaryColor { get; set; } = "#3F51B5";
    public string SecondaryColor { get; set; } = "#FF4081";

    /// <summary>A name of <see cref="LogCastle.Helpers.AvatarStyle"/>.</summary>
    public string AvatarStyle { get; set; } = "Flat";

    public bool CardAnimations { get; set; } = true;

    /// <summary>True when the chat client is Palace Alpha, which lays out its logs differently.</summary>
    public bool PalaceAlpha { get; set; }

    public bool UnifiedChat { get; set; }
    public bool WizardSeen { get; set; }

    // Message text
    public bool Emoticons { get; set; } = true;
    public bool Markdown { get; set; } = true;
    public bool RainbowEnabled { get; set; }
    public bool RadialEnabled { get; set; }

    // Keyword alerts
    public List<string> NotifyKeywords { get; set; } = new();
    public bool NotifySound { get; set; } = true;
    public string NotifyCardColor { get; set; } = "#00BCD4";

    // Sync: reactions and replies
    public bool SyncEnabled { get; set; }
    public bool ReactionsEnabled { get; set; } = true;
    public bool ThreadCollapseEnabled { get; set; } = true;
    public int ThreadCollapseThreshold { get; set; } = 5;

    // Fonts: the sizes are doubles because the font dialog stores fractional sizes.
    public double FontSize { get; set; } = 15;
    public string ChatFontFamily { get; set; } = "Roboto";
    public double ChatFontSize { get; set; } = 15;
    public string ChatFontWeight { get; set; } = "Regular";
    public string ChatFontStyle { get; set; } = "Normal";
    public string WhisperFontFamily { get; set; } = "Roboto";
    public double WhisperFontSize { get; set; } = 15;
    public string WhisperFontWeight { get; set; } = "Regular";
    public string WhisperFontStyle { get; set; } = "Normal";
    public string AdminFontFamily { get; set; } = "Roboto";
    public double AdminFontSize { get; set; } = 15;
    public string AdminFontWeight { get; set; } = "Regular";
    public string AdminFontStyle { get; set; } = "Normal";
}

/// <summary>A server tab to reopen at start.</summary>
public class SavedTab
{
    public string ServerName { get; set; } = "";
    public string LogFilePath { get; set; } = "";
}
