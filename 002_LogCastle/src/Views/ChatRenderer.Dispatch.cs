using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ColorConfigure.Controls;
using ColorConfigure.Services;
using LogCastle.Helpers;
using LogCastle.Models;
using LogCastle.Services;
using LogCastle.ViewModels;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

public static partial class ChatRenderer
{
    /// <summary>Set by MainWindow once its TabManager exists; every pane is found through it.</summary>
    public static TabManager? TabManager { get; set; }

    /// <summary>Enters or leaves of one kind at most this far apart gather into one burst pill.</summary>
    public const double BurstWindowSeconds = 10;

    /// <summary>Raised when a live message hits a notify keyword and the sound is on.</summary>
    public static Action? OnKeywordMatched { get; set; }

    /// <summary>Raised with the tab's uid after an admin line was added to its admin pane.</summary>
    public static Action<string>? OnAdminCardAdded { get; set; }

    static string BurstKey(string uid, string verb) => uid + "|burst|" + verb;

    static string PendingKey(string uid, string verb) => uid + "|pending|" + verb;

    static bool IsLoading(string uid) => App.State.TabLoadingState.TryGetValue(uid, out var ld) && ld;

    /// <summary>
    /// Shows one parsed log line in its tab: chat lines as chat cards, whispers as whisper cards,
    /// and each event where it belongs. Admin lines (sign-ons, role changes, pages, files) go to
    /// the admin pane, offers to the whisper pane, and room events to the chat pane as pills or
    /// accent cards.
    /// </summary>
    public static void RenderMessage(MainWindow window, string uid, ParsedMessage msg)
    {
        var state = App.State;
        var cfg = App.Settings.Config;
        var color = App.Settings.GetColor(msg.ColorKey);
        switch (msg.MessageType)
        {
            case MessageType.Chat: AddChatCard(uid, msg, cfg, color); return;
            case MessageType.Whisper: AddWhisperCard(window, uid, msg, cfg, color); return;
        }

        // ColorConfigure previews each colour key with a title and an icon; the cards of that
        // kind use the same ones, so the colour settings show what the log shows.
        var kind = PreviewData.Entries.GetValueOrDefault(msg.ColorKey) ?? PreviewData.Entries["Undefined"];
        switch (msg.AdminEventType)
        {
            case AdminEventType.SignOn or AdminEventType.Wizard or AdminEventType.God or AdminEventType.Owner
                or AdminEventType.Privilege or AdminEventType.Page or AdminEventType.PageTracker
                or AdminEventType.PageSystem or AdminEventType.File:
                RenderAdmin(uid, msg, cfg, color);
                break;
            case AdminEventType.EnterRoom:
                RenderEnterLeavePill(uid, msg, state, "entered", kind.IconKindOrPillColor, Tint(color), cfg);
                break;
            case AdminEventType.LeaveRoom:
                RenderEnterLeavePill(uid, msg, state, "left", kind.IconKindOrPillColor, Tint(color), cfg);
                break;
            case AdminEventType.PassingThrough:
                // The same pill as an enter and a quick leave merged into one.
                RenderEnterLeavePill(uid, msg, state, "passed through", "AccountArrowRight", "#1A808080", cfg);
                break;
            case AdminEventType.SignOff:
                RenderSignOffPill(uid, msg, cfg);
                break;
            case AdminEventType.UserLoggedOn:
                RenderSignOnPill(uid, msg, cfg);
                break;
            case AdminEventType.SongPlay:
                // The line reads "Bob played song: name"; the card's title already names the player.
                var at = msg.Body.IndexOf(": ", StringComparison.Ordinal);
                var song = at < 0 ? msg.Body : msg.Body[(at + 2)..];
                var media = CreateMediaAccentCard(msg.UserName, song, msg.TimestampStripped,
                                                  cfg.CardAnimations && !IsLoading(uid), color, PackIconKind.Music);
                AddToModernListBox(uid, media, "icChat0a", "svChat0a", "MainMessage0a");
                break;
            case AdminEventType.OfferTo or AdminEventType.OfferFrom:
                // Offers are private between two users, so they sit with the whispers; only a
                // received one is news worth a badge.
                RenderWhisperAccent(window, uid, state, msg, cfg, kind.HeaderOrIconKind, msg.Body, color,
                                    kind.IconKindOrPillColor, msg.AdminEventType == AdminEventType.OfferFrom && !IsLoading(uid));
                break;
            default:
                RenderChatAccent(uid, msg, cfg, kind.HeaderOrIconKind, msg.Body, color, kind.IconKindOrPillColor);
                break;
        }
    }

    private static void AddChatCard(string uid, ParsedMessage msg, LogCastleConfig cfg, string color)
    {
        if (TabManager?.GetUserControl(uid)?.FindName("icChat0a") is not ListBox { ItemsSource: ObservableCollection<object> items }) return;
        var loading = IsLoading(uid);
        var previous = items.Count > 0 ? items[^1] as ChatCardData : null;
        var card = new ChatCardData
        {
            MessageHash = msg.MessageHash,
            UserName = msg.UserName,
            ServerName = App.State.CurrentTabs.TryGetValue(uid, out var tab) ? tab.Header : "",
            // The name and avatar take a colour of the sender's own; the text takes the Chat colour.
            NameColor = NameColors.For(msg.UserName),
            TimeStripped = msg.TimestampStripped,
            TimeShort = ShortTime(msg.TimestampStripped),
            IsGrouped = previous?.UserName == msg.UserName,
            AnimateIn = cfg.CardAnimations && !loading,
            CopyText = $"{msg.TimestampStripped}  {msg.UserName}: {msg.Body}",
            // Replayed history never sounds the keyword alert.
            Inlines = BuildBody(msg.Body, cfg, !loading, color),
            FontFamily = cfg.ChatFontFamily,
            FontSize = cfg.ChatFontSize,
            FontWeight = cfg.ChatFontWeight,
            FontStyle = cfg.ChatFontStyle,
        };
        AppendToVirtualizedList(uid, items, card, "svChat0a", "scrollBannerChat0a");
        // The user's own next live line on this server answers the message that a card's Reply
        // button marked; replayed history sends nothing.
        if (!loading && msg.UserName == App.State.Username && App.State.PendingReplies.TryRemove(card.ServerName, out var parentHash))
            _ = App.Sync?.ReplyAsync(card.ServerName, msg.MessageHash, parentHash);
    }

    private static void AddWhisperCard(MainWindow window, string uid, ParsedMessage msg, LogCastleConfig cfg, string color)
    {
        if (TabManager?.GetUserControl(uid)?.FindName("icWhisper0b") is not ListBox { ItemsSource: ObservableCollection<object> items }) return;
        var loading = IsLoading(uid);
        var previous = items.Count > 0 ? items[^1] as WhisperCardData : null;
        var card = new WhisperCardData
        {
            UserName = msg.UserName,
            NameColor = color,
            // The icon of a whisper kind is the header field of its preview entry.
            IconKind = PreviewData.Entries.TryGetValue(msg.ColorKey, out var kind) ? kind.HeaderOrIconKind : "",
            TimeStripped = msg.TimestampStripped,
            TimeShort = ShortTime(msg.TimestampStripped),
            IsSent = msg.IsSent,
            IsGrouped = previous != null && previous.UserName == msg.UserName && previous.IsSent == msg.IsSent,
            AnimateIn = cfg.CardAnimations && !loading,
            CopyText = $"{msg.TimestampStripped}  {msg.UserName}: {msg.Body}",
            // As in ColorConfigure's whisper preview, the text takes the kind's colour, as the name does.
            Inlines = BuildBody(msg.Body, cfg, !loading, color),
            OriginalBodyForTranslation = msg.Body,
            FontFamily = cfg.WhisperFontFamily,
            FontSize = cfg.WhisperFontSize,
            FontWeight = cfg.WhisperFontWeight,
            FontStyle = cfg.WhisperFontStyle,
        };
        AppendToVirtualizedList(uid, items, card, "svWhisper0b", "scrollBannerWhisper0b");
        if (msg.IsSent) return;
        // The translation arrives later and swaps the card's body in place.
        _ = App.Translation.TranslateIncomingAsync(card, msg.Body, msg.UserName);
        if (loading) return;
        IncrementBadgeAndTriggerMirror(window, uid, App.State, "badgeWhisper0b", 1);
        FlashTaskbarIfWhisperTabHidden(window, uid);
    }

    /// <summary>
    /// Admin lines are cards in the admin list. When the pane shows its text box instead of the
    /// list, a sign-on gets the self-contained sign-on card and other lines a coloured paragraph.
    /// </summary>
    private static void RenderAdmin(string uid, ParsedMessage msg, LogCastleConfig cfg, string color)
    {
        var uc = TabManager?.GetUserControl(uid);
        if (uc == null) return;
        var header = BuildAdminHeader(msg);
        var icon = AdminIconFor(msg.AdminEventType);
        var copy = $"{msg.TimestampStripped}  [{header}] {msg.Body}";
        var animate = cfg.CardAnimations && !IsLoading(uid);
        if (uc.FindName("icAdmin0c") is ListBox { Visibility: Visibility.Visible, ItemsSource: ObservableCollection<object> items })
        {
            var card = new AdminCardData
            {
                HeaderText = header,
                BodyText = msg.Body,
                TimeStripped = msg.TimestampStripped,
                IconKind = icon,
                AccentColorHex = color,
                AnimateIn = animate,
                CopyText = copy,
                IsSignOnShape = msg.AdminEventType == AdminEventType.SignOn,
                FontFamily = cfg.AdminFontFamily,
                FontSize = cfg.AdminFontSize,
                FontWeight = cfg.AdminFontWeight,
                FontStyle = cfg.AdminFontStyle,
            };
            AppendToVirtualizedList(uid, items, card, "svAdmin0c", "scrollBannerAdmin0c");
        }
        else if (msg.AdminEventType == AdminEventType.SignOn)
        {
            var card = CreateAdminSignOnCard(header, msg.TimestampStripped, color, icon, "", "", "", "", copy, out _, animate);
            AddToModernListBox(uid, card, "icAdmin0c", "svAdmin0c", "MainMessage0c");
        }
        else
        {
            RenderLegacyAdminMessage(uid, msg, cfg);
        }
        OnAdminCardAdded?.Invoke(uid);
    }

    /// <summary>
    /// The body's inline descriptors in the text colour; a body with markdown comes back null from
    /// the plain builder and takes the markdown path.
    /// </summary>
    private static IEnumerable<InlineDescriptor> BuildBody(string body, LogCastleConfig cfg, bool fireKeywordSound, string textColor) =>
        InlineDescriptorBuilder.Build(body, cfg, App.State, fireKeywordSound, textColor)
        ?? MarkdownRenderer.Render(body, textColor, cfg.RainbowEnabled, cfg.RadialEnabled);

    // "9:05 PM" gives "9:05", the hover time under a grouped card's avatar.
    private static string ShortTime(string time) => time.Split(' ')[0];

    /// <summary>Pills are filled with a faint wash of their colour, as CardBuilder's pills expect.</summary>
    private static string Tint(string hex)
    {
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            return $"#1A{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        catch { return "#1A808080"; }
    }

    /// <summary>A frozen brush of the colour; text that is not a colour gives white.</summary>
    internal static Brush BrushFromHex(string hex)
    {
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        catch { return Brushes.White; }
    }

    /// <summary>One run of a legacy text line; a timestamp run without a colour is grey.</summary>
    static Inline CreateRun(string text, string colorHex, bool isTimestamp) =>
        ChatMessageBuilder.Build(text, colorHex, null, false, isTimestamp, false, false, false, null, null, null)
            .FirstOrDefault() ?? new Run(text);

    /// <summary>
    /// An event card on the same glass surface as the media card: accent hairline, icon tile,
    /// title and time, and the body indented under them. Tag holds the copy text.
    /// </summary>
    static UIElement CreateInlineAccentCard(string header, string body, string time, string accentColor,
                                            string iconKindName, string copyText, bool italicBody, bool animate)
    {
        var density = DensityProfile.ForCurrent();
        var surface = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(12, 3, 12, 3),
            CornerRadius = new CornerRadius(10),
            Background = s_glassSurface,
            BorderThickness = new Thickness(1),
            BorderBrush = s_glassBorder,
            Padding = new Thickness(10, 7, 10, 7),
            Tag = copyText,
        };
        var root = new Grid();
        var hairline = BuildAccentHairline(accentColor);
        // Cancels the surface padding, as on the media card.
        hairline.Margin = new Thickness(-10, -7, -10, 0);
        root.Children.Add(hairline);

        var icon = new PackIcon
        {
            Kind = Enum.TryParse<PackIconKind>(iconKindName, out var kind) ? kind : PackIconKind.HelpCircle,
            Width = density.AccentIconSize,
            Height = density.AccentIconSize,
            Foreground = BrushFromHex(accentColor),
        };
        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, density.AccentHeaderBottomMargin) };
        headerRow.Children.Add(BuildAccentIconTile(icon, accentColor, density));
        var titleTb = new TextBlock
        {
            Text = header,
            FontWeight = FontWeights.Medium,
            FontSize = density.AccentHeaderFontSize,
            FontFamily = new FontFamily("Roboto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        titleTb.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        headerRow.Children.Add(titleTb);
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

        var bodyTb = new TextBlock
        {
            Text = body,
            FontSize = density.AccentBodyFontSize,
            FontFamily = new FontFamily("Roboto"),
            FontStyle = italicBody ? FontStyles.Italic : FontStyles.Normal,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.88,
            Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible,
            Margin = new Thickness(density.AccentIconSize <= 11 ? 26 : 30, 0, 0, 0),
        };
        bodyTb.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");

        var content = new StackPanel { Orientation = Orientation.Vertical };
        content.Children.Add(headerRow);
        content.Children.Add(bodyTb);
        root.Children.Add(content);
        surface.Child = root;

        // The same slide and fade as the media card and the pills.
        if (animate) BurstPillService.SlideIn(surface);
        return surface;
    }

    /// <summary>Where the address of a sign-on is, as the tooltip of its link.</summary>
    public static void ApplyIpTooltip(Hyperlink link, IpLookupResult lookup)
    {
        var place = string.Join(", ", new[] { lookup.City, lookup.Country }.Where(s => !string.IsNullOrEmpty(s)));
        link.ToolTip = string.IsNullOrEmpty(lookup.Isp) ? place : place + "\n" + lookup.Isp;
    }

    // The UpdateAll* methods apply the pane's configured font, at the given size, to every card
    // of every tab, and to the pane's text box.
    public static void UpdateAllChatFontSize(double size)
    {
        var cfg = App.Settings.Config;
        UpdatePaneFonts("icChat0a", "MainMessage0a", size, cfg.ChatFontFamily, cfg.ChatFontWeight, cfg.ChatFontStyle);
    }

    public static void UpdateAllWhisperFontSize(double size)
    {
        var cfg = App.Settings.Config;
        UpdatePaneFonts("icWhisper0b", "MainMessage0b", size, cfg.WhisperFontFamily, cfg.WhisperFontWeight, cfg.WhisperFontStyle);
    }

    public static void UpdateAllAdminFontSize(double size)
    {
        var cfg = App.Settings.Config;
        UpdatePaneFonts("icAdmin0c", "MainMessage0c", size, cfg.AdminFontFamily, cfg.AdminFontWeight, cfg.AdminFontStyle);
    }

    private static void UpdatePaneFonts(string listName, string rtbName, double size, string family, string weight, string style)
    {
        if (TabManager is not { } tm) return;
        foreach (var uid in App.State.CurrentTabs.Keys)
        {
            if (tm.GetUserControl(uid) is not { } uc) continue;
            // The cards restyle themselves from their data, including those not realised yet.
            if (uc.FindName(listName) is ListBox list)
            {
                foreach (var item in list.Items)
                {
                    switch (item)
                    {
                        case ChatCardData c: c.FontFamily = family; c.FontSize = size; c.FontWeight = weight; c.FontStyle = style; break;
                        case WhisperCardData w: w.FontFamily = family; w.FontSize = size; w.FontWeight = weight; w.FontStyle = style; break;
                        case AdminCardData a: a.FontFamily = family; a.FontSize = size; a.FontWeight = weight; a.FontStyle = style; break;
                    }
                }
            }
            if (uc.FindName(rtbName) is RichTextBox rtb)
            {
                rtb.FontFamily = new FontFamily(family);
                rtb.FontSize = size;
                rtb.FontWeight = ParseFontWeight(weight);
                rtb.FontStyle = ParseFontStyle(style);
            }
        }
    }

    /// <summary>A weight name such as "SemiBold"; an unknown name gives Regular.</summary>
    internal static FontWeight ParseFontWeight(string name)
    {
        try { return (FontWeight)new FontWeightConverter().ConvertFromInvariantString(name)!; }
        catch { return FontWeights.Regular; }
    }

    /// <summary>"Italic" or "Oblique"; anything else gives Normal.</summary>
    internal static FontStyle ParseFontStyle(string name) => name switch
    {
        "Italic" => FontStyles.Italic,
        "Oblique" => FontStyles.Oblique,
        _ => FontStyles.Normal,
    };

    // The whisper pane counts as seen only while its tab and pane are both in front and the
    // window is not minimised.
    private static bool IsWhisperPaneShown(MainWindow window, string uid) =>
        window.WindowState != WindowState.Minimized
        && TabManager?.SelectedUid == uid
        && (TabManager.GetUserControl(uid)?.FindName("tabLog0") as TabControl)?.SelectedItem is TabItem { Name: "tabWhisper0b" };

    /// <summary>Flashes the taskbar button when a whisper arrives out of the user's sight.</summary>
    static void FlashTaskbarIfWhisperTabHidden(MainWindow window, string uid)
    {
        if (window.IsActive && IsWhisperPaneShown(window, uid)) return;
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        // Three flashes, and the button stays lit until the window comes to the front.
        var info = new Win32Interop.FLASHWINFO
        {
            CbSize = (uint)Marshal.SizeOf<Win32Interop.FLASHWINFO>(),
            Hwnd = hwnd,
            DwFlags = Win32Interop.FLASHW_ALL | Win32Interop.FLASHW_TIMERNOFG,
            UCount = 3,
        };
        Win32Interop.FlashWindowEx(ref info);
    }

    /// <summary>
    /// Adds to the pane's unread badge in the tab and mirrors it as a dot on the server tab's
    /// header, so unread whispers show from any tab. Nothing is added while the pane is in view.
    /// </summary>
    static void IncrementBadgeAndTriggerMirror(MainWindow window, string uid, AppState state, string badgeElementName, int amount)
    {
        if (IsWhisperPaneShown(window, uid)) return;
        if (TabManager?.GetUserControl(uid) is not { } uc || GetBadge(uid, uc, badgeElementName) is not { } badge) return;
        int.TryParse(badge.CountText.Text, out var count);
        badge.CountText.Text = (count + amount).ToString();
        // The badge pops in when it appears and pulses on each later whisper.
        var scale = badge.Diamond.Visibility == Visibility.Visible ? badge.ScalePulse : badge.PopAnim;
        badge.Diamond.Visibility = Visibility.Visible;
        badge.DiamondScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        badge.DiamondScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        badge.GlowEffect.BeginAnimation(DropShadowEffect.OpacityProperty, badge.GlowAnim);
        badge.Dot.BeginAnimation(UIElement.OpacityProperty, badge.DotFadeIn);
    }

    /// <summary>Empties the badge and its header dot once the pane has been looked at.</summary>
    internal static void ClearBadge(UserControl uc, string badgeElementName)
    {
        if ((uc.FindName(badgeElementName) as Border)?.Tag is not MirrorBadgeEntry badge) return;
        badge.CountText.Text = "0";
        badge.Diamond.Visibility = Visibility.Collapsed;
        badge.Dot.BeginAnimation(UIElement.OpacityProperty, badge.DotFadeOut);
    }

    /// <summary>
    /// The badge's parts and animations, built at its first use and kept on the badge's Tag, so
    /// they live exactly as long as the tab.
    /// </summary>
    private static MirrorBadgeEntry? GetBadge(string uid, UserControl uc, string badgeElementName)
    {
        if (uc.FindName(badgeElementName) is not Border diamond) return null;
        if (diamond.Tag is MirrorBadgeEntry existing) return existing;
        if (diamond.Child is not TextBlock txt || TabManager?.GetHeaderDot(uid) is not Ellipse dot) return null;

        var scale = new ScaleTransform(1, 1);
        var glow = new DropShadowEffect
        {
            Color = (diamond.Background as SolidColorBrush)?.Color ?? Colors.OrangeRed,
            BlurRadius = 12,
            ShadowDepth = 0,
            Opacity = 0,
        };
        diamond.RenderTransformOrigin = new Point(0.5, 0.5);
        diamond.RenderTransform = scale;
        diamond.Effect = glow;
        var entry = new MirrorBadgeEntry
        {
            Dot = dot,
            Diamond = diamond,
            DiamondScale = scale,
            GlowEffect = glow,
            CountText = txt,
            PopAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut } },
            ScalePulse = new DoubleAnimation(1.3, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } },
            GlowAnim = new DoubleAnimation(0.9, 0, TimeSpan.FromMilliseconds(900)),
            DotFadeIn = new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)),
            DotFadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)),
        };
        diamond.Tag = entry;
        return entry;
    }
}
