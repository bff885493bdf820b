namespace LogCastle.Services;

/// <summary>
/// The sizes of the card parts for one density. Cards read all their sizes from one profile, so
/// switching to Compact shrinks every part together.
/// </summary>
public sealed class DensityProfile
{
    public static readonly DensityProfile Cozy = new()
    {
        AvatarSize = 32,
        AvatarCornerRadius = 16,
        AvatarColumnWidth = 44,
        AvatarTopMargin = 2,
        WhisperAvatarIconSize = 18,
        NameFontSize = 13,
        TimeFontSize = 11,
        BodyFontSize = 14,
        HeaderBottomMargin = 2,
        CardTopGap = 8,
        AccentIconSize = 14,
        AccentHeaderFontSize = 13,
        AccentTimeFontSize = 11,
        AccentBodyFontSize = 13,
        AccentHeaderBottomMargin = 4,
    };

    // The accent icon stays at 11 or below here: accent cards indent their body less for an icon
    // of that size.
    public static readonly DensityProfile Compact = new()
    {
        AvatarSize = 24,
        AvatarCornerRadius = 12,
        AvatarColumnWidth = 34,
        AvatarTopMargin = 1,
        WhisperAvatarIconSize = 14,
        NameFontSize = 12,
        TimeFontSize = 10,
        BodyFontSize = 13,
        HeaderBottomMargin = 1,
        CardTopGap = 4,
        AccentIconSize = 11,
        AccentHeaderFontSize = 12,
        AccentTimeFontSize = 10,
        AccentBodyFontSize = 12,
        AccentHeaderBottomMargin = 2,
    };

    public double AvatarSize { get; private init; }
    public double AvatarCornerRadius { get; private init; }
    public double AvatarColumnWidth { get; private init; }
    public double AvatarTopMargin { get; private init; }
    public double WhisperAvatarIconSize { get; private init; }
    public double NameFontSize { get; private init; }
    public double TimeFontSize { get; private init; }
    public double BodyFontSize { get; private init; }
    public double HeaderBottomMargin { get; private init; }
    public double CardTopGap { get; private init; }
    public double AccentIconSize { get; private init; }
    public double AccentHeaderFontSize { get; private init; }
    public double AccentTimeFontSize { get; private init; }
    public double AccentBodyFontSize { get; private init; }
    public double AccentHeaderBottomMargin { get; private init; }

    private DensityProfile() { }

    public static DensityProfile ForCurrent() =>
        string.Equals(App.Settings.Config.Density, "Compact", StringComparison.OrdinalIgnoreCase) ? Compact : Cozy;
}
