/*
 * Builds the accent cards shown in the chat list: a "{user} is playing" media card and a Discord
 * relay card. Each is a rounded Border on shared translucent glass brushes, holding a Grid that
 * layers a coloured hairline behind a vertical header-plus-body panel. Sizes and font sizes come
 * from DensityProfile.ForCurrent() at build time, and one accent hex string drives the hairline,
 * the icon tile and the icon colour. Each card's Tag gets a one-line plain-text form of its
 * content; only the media card also stores its body TextBlock in DataContext and can slide in. The
 * file also holds brush caches, a lazily created link preview service, a JSON string reader and a
 * duration formatter.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using LogCastle.Services;

namespace LogCastle.Views;

public static partial class ChatRenderer
{
    /// <summary>
    /// Playing card. Slides in when <paramref name="animate"/> is set.
    /// </summary>
    private static FrameworkElement CreateMediaAccentCard(
        string userName,
        string bodyText,
        string time,
        bool animate,
        string accentColor,
        PackIconKind iconKind)
    {
        // Accent surface: glass background, radius=10, a coloured hairline at the top edge,
        // a header row (icon tile, title, time) and an indented muted body underneath.
        var density = LogCastle.Services.DensityProfile.ForCurrent();
        // The padding of 10 horizontally and 7 vertically is the amount the hairline's negative
        // margin cancels further down.
        var surface = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(12, 3, 12, 3),
            CornerRadius = new CornerRadius(10),
            Background = s_glassSurface,
            BorderThickness = new Thickness(1),
            BorderBrush = s_glassBorder,
            Padding = new Thickness(10, 7, 10, 7),
        };

        // A Grid puts the hairline and the body panel in the same cell; the body, added second,
        // draws over it.
        var root = new Grid();

        // Hairline reaches into the surface padding so it sits on the top edge.
        var hairline = BuildAccentHairline(accentColor);
        // The margin undoes the surface padding on the left, top and right (10, 7, 10), so the
        // hairline spans the full inner width at the very top while the body keeps its padding.
        hairline.Margin = new Thickness(-10, -7, -10, 0);
        root.Children.Add(hairline);

        // Vertical stack: header row first, then the body text below it.
        var body = new StackPanel { Orientation = Orientation.Vertical };

        // Header row: icon tile, title and time, vertically centred.
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, density.AccentHeaderBottomMargin)
        };
        // The icon is tinted with the accent colour and then placed in the accent icon tile, which
        // heads the row.
        var icon = new PackIcon
        {
            Kind = iconKind,
            Width = density.AccentIconSize,
            Height = density.AccentIconSize,
            Foreground = BrushFromHex(accentColor),
        };
        header.Children.Add(BuildAccentIconTile(icon, accentColor, density));
        var titleTb = new TextBlock
        {
            Text = $"{userName} is playing",
            FontWeight = FontWeights.Medium,
            FontSize = density.AccentHeaderFontSize,
            FontFamily = new FontFamily("Roboto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference rather than a fixed brush, so the title follows the
        // MaterialDesignBody brush if the theme resources change.
        titleTb.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        header.Children.Add(titleTb);
        // The two leading spaces separate the time from the title instead of a margin; opacity 0.5
        // dims it.
        var timeTb = new TextBlock
        {
            Text = $"  {time}",
            FontSize = density.AccentTimeFontSize,
            Opacity = 0.5,
            FontFamily = new FontFamily("Roboto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        timeTb.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        header.Children.Add(timeTb);

        // Body indented under the header, muted at 0.88.
        var bodyTb = new TextBlock
        {
            Name = "accentBody",
            Text = bodyText,
            FontSize = density.AccentBodyFontSize,
            FontFamily = new FontFamily("Roboto"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.88,
            Visibility = string.IsNullOrEmpty(bodyText) ? Visibility.Collapsed : Visibility.Visible,
            Margin = new Thickness(density.AccentIconSize <= 11 ? 26 : 30, 0, 0, 0)
        };
        bodyTb.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");

        body.Children.Add(header);
        // The body is collapsed when its text is null or empty, leaving a header-only card;
        // otherwise its left margin is 26 when AccentIconSize is 11 or less and 30 above that,
        // e.g. an icon size of 14 gives 30.
        body.Children.Add(bodyTb);

        root.Children.Add(body);

        // DataContext holds the body text block so the card text can be updated later.
        surface.Child = root;
        // Callers reading DataContext get the TextBlock itself, not a data object, and can change
        // its Text in place.
        surface.DataContext = bodyTb;
        // Plain-text form of the card, e.g. time "12:00", user "Ann", body "Chess" gives "12:00
        // Ann is playing: Chess".
        surface.Tag = $"{time}  {userName} is playing: {bodyText}";

        // The shared slide and fade, played once on the first Loaded.
        if (animate) BurstPillService.SlideIn(surface);

        return surface;
    }

    /// <summary>
    /// Thread-safe map from a string key to a SolidColorBrush, shared by all callers of this class.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SolidColorBrush> s_tintCache = new();

    // Hairline gradient brushes cached per accent colour.
    private static readonly ConcurrentDictionary<string, LinearGradientBrush> s_hairlineCache = new();

    /// <summary>
    /// White at alpha 8 of 255 (about 3% opacity), passed through FreezeBrush and shared as the
    /// background of every accent card.
    /// </summary>
    private static readonly SolidColorBrush s_glassSurface =
        FreezeBrush(new SolidColorBrush(Color.FromArgb(8, 255, 255, 255)));

    /// <summary>
    /// White at alpha 18 of 255 (about 7% opacity), used as the one-pixel border of every accent
    /// card.
    /// </summary>
    private static readonly SolidColorBrush s_glassBorder =
        FreezeBrush(new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)));

    /// <summary>
    /// Discord relay card — mirrors the media accent card structure,
    /// with a Discord icon in blurple and a "via Discord" label.
    /// </summary>
    public static FrameworkElement CreateDiscordRelayCard(string userName, string content, string time)
    {
        // Density is read on each call, so a card built after a density change uses the new sizes
        // while cards already built keep theirs.
        var density = LogCastle.Services.DensityProfile.ForCurrent();
        // Same surface as the media card; the Tag is set here, e.g. "12:00  [Ann via Discord]
        // hello".
        var surface = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(12, 3, 12, 3),
            CornerRadius = new CornerRadius(10),
            Background = s_glassSurface,
            BorderThickness = new Thickness(1),
            BorderBrush = s_glassBorder,
            Padding = new Thickness(10, 7, 10, 7),
            Tag = $"{time}  [{userName} via Discord] {content}",
        };

        var root = new Grid();
        // The same hex string is used three times: hairline, icon tile and icon fill.
        var hairline = BuildAccentHairline("#5865F2");
        hairline.Margin = new Thickness(-10, -7, -10, 0);
        root.Children.Add(hairline);

        var body = new StackPanel { Orientation = Orientation.Vertical };

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, density.AccentHeaderBottomMargin)
        };

        // Discord logo path
        var discordIcon = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M20.317 4.492c-1.53-.69-3.17-1.2-4.885-1.49a.075.075 0 0 0-.079.036c-.21.369-.444.85-.608 1.23a18.566 18.566 0 0 0-5.487 0c-.163-.38-.395-.861-.608-1.23a.077.077 0 0 0-.079-.036c-1.715.29-3.354.8-4.885 1.491a.07.07 0 0 0-.032.027C.533 9.093-.32 13.555.099 17.961a.08.08 0 0 0 .031.055c2.052 1.508 4.041 2.423 5.993 3.029a.078.078 0 0 0 .084-.026c.462-.63.874-1.295 1.226-1.994a.076.076 0 0 0-.041-.106c-.656-.248-1.281-.548-1.878-.892a.077.077 0 0 1-.008-.128c.126-.094.252-.192.372-.291a.074.074 0 0 1 .078-.01c3.927 1.793 8.18 1.793 12.061 0a.074.074 0 0 1 .079.009c.12.099.245.198.372.292a.077.077 0 0 1-.006.127c-.598.344-1.22.645-1.879.892a.077.077 0 0 0-.041.107c.36.698.772 1.362 1.225 1.993a.076.076 0 0 0 .084.028c1.961-.607 3.95-1.522 6.002-3.029a.077.077 0 0 0 .032-.054c.5-5.177-.838-9.674-3.549-13.66a.061.061 0 0 0-.031-.03zM8.02 15.278c-1.182 0-2.157-1.085-2.157-2.419c0-1.333.956-2.419 2.157-2.419c1.21 0 2.176 1.096 2.157 2.42c0 1.333-.956 2.418-2.157 2.418zM15.99 15.278c-1.182 0-2.157-1.085-2.157-2.419c0-1.333.955-2.419 2.157-2.419c1.21 0 2.176 1.096 2.157 2.42c0 1.333-.946 2.418-2.157 2.418z"),
            Width = density.AccentIconSize,
            Height = density.AccentIconSize,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Fill = BrushFromHex("#5865F2"),
        };
        // The path is scaled uniformly into the AccentIconSize square, keeping its aspect ratio,
        // and wrapped in the same tile as the media card icon.
        headerRow.Children.Add(BuildAccentIconTile(discordIcon, "#5865F2", density));

        var nameTb = new TextBlock
        {
            Text = $"{userName} via Discord",
            FontWeight = FontWeights.Medium,
            FontSize = density.AccentHeaderFontSize,
            FontFamily = new FontFamily("Roboto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameTb.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        headerRow.Children.Add(nameTb);

        var timeTb = new TextBlock
        {
            Text = $"  {time}",
            FontSize = density.AccentTimeFontSize,
            Opacity = 0.5,
            FontFamily = new FontFamily("Roboto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        timeTb.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        headerRow.Children.Add(timeTb);

        var bodyText = new TextBlock
        {
            Text = content,
            FontSize = density.AccentBodyFontSize,
            FontFamily = new FontFamily("Roboto"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.88,
            Visibility = string.IsNullOrEmpty(content) ? Visibility.Collapsed : Visibility.Visible,
            Margin = new Thickness(density.AccentIconSize <= 11 ? 26 : 30, 0, 0, 0),
        };
        // The body follows the same rules as the media card: collapsed on empty content, indented
        // 26 or 30 by icon size.
        bodyText.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");

        body.Children.Add(headerRow);
        body.Children.Add(bodyText);
        root.Children.Add(body);

        // Unlike the media card, no DataContext is set and no slide-in runs, so the card appears
        // at once.
        surface.Child = root;
        return surface;
    }

    // Shared link preview service, created on first use.
    internal static readonly Lazy<LinkPreviewService> s_linkPreviews =
        new(() => new LinkPreviewService(App.Http));

    /// <summary>
    /// Returns "" whenever the value cannot be read as a string: a non-object root, a missing
    /// field, a non-string value such as {"n":5} for "n", or a null result.
    /// </summary>
    private static string ReadStringProperty(JsonElement root, string field)
    {
        if (root.ValueKind != JsonValueKind.Object) return "";
        if (!root.TryGetProperty(field, out var el)) return "";
        return el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";
    }

    /// <summary>
    /// Hours above zero gives "h:mm:ss", e.g. 1 h 2 min 3 s becomes "1:02:03"; otherwise "m:ss",
    /// e.g. 75 s becomes "1:15". Hours excludes whole days, so a 25-hour span prints "1:00:00".
    /// </summary>
    internal static string FormatDuration(TimeSpan ts) =>
        ts.Hours > 0 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");

    /// <summary>
    /// The explicit values fix each member's integer, so reordering the members does not change
    /// them.
    /// </summary>
    private enum WhitelistScope
    {
        Word = 0,
        Phrase = 1,
        User = 2,
    }
}
