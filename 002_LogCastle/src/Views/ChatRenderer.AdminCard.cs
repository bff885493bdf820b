/*
 * Builds the WPF element trees for two kinds of chat-log rows: an admin sign-on card and a regular
 * chat message card. The admin card has an accent hairline, a tinted icon tile, a title/time
 * header and a read-only rich-text line of icon-labelled attributes. The chat card has an avatar,
 * a name/time header and a rich-text message body. Accent colours arrive as hex strings; the tint
 * and hairline helpers parse each one once, freeze the brush and keep it in a static cache, so
 * repeated cards share brush instances. Both card builders can wait for the first Loaded event to
 * play an entrance animation. The chat card's name, time, avatar letter and message are not filled
 * in here, so its inner elements are returned in a ChatCardParts object; the admin card returns
 * its IP link through an out parameter and puts copy text in Tag.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views
{
public static partial class ChatRenderer
{
    // MARK: - Admin Sign-On Card
    private static UserControl CreateAdminSignOnCard(
        string headerText, string time, string accentColor, string iconKind,
        string ip, string key, string room, string detail, string copyText, out Hyperlink ipHyperlink, bool animateOnLoad = true)
    {
        // The out parameter must be assigned on every path; only the IP branch below replaces this
        // null, so it stays null when ip is null or empty.
        ipHyperlink = null;

        // The profile supplies icon and font sizes; an AccentIconSize of 11 or less selects the
        // compact layout (18 px tile, 26 px detail indent) instead of 22 and 30.
        var density = LogCastle.Services.DensityProfile.ForCurrent();

        // Opacity starts at 1 so a card built without animation shows at once; the animation
        // branch below resets it to 0.
        var uc = new UserControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(12, 3, 12, 3),
            Opacity = 1
        };

        // Glass card — Sonoma surface + border, no drop shadow.
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = s_glassSurface,
            BorderThickness = new Thickness(1),
            BorderBrush = s_glassBorder,
            Padding = new Thickness(10, 7, 10, 7)
        };

        // Hairline and content share one grid cell, so the hairline overlays the top edge without
        // taking up a row of its own.
        var cardGrid = new Grid();
        var hairline = BuildAccentHairline(accentColor);
        // These negative margins equal the card's padding (10, 7), so the hairline reaches the
        // border's inner edge and spans the full width at the very top.
        hairline.Margin = new Thickness(-10, -7, -10, 0);
        cardGrid.Children.Add(hairline);

        var contentPanel = new StackPanel { Orientation = Orientation.Vertical };

        // Header row: Material icon in tinted tile + title.
        var headerPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        // An unknown or null iconKind falls back to the Lock icon instead of throwing.
        var iconKindParsed = Enum.TryParse<PackIconKind>(iconKind, out var ik) ? ik : PackIconKind.Lock;
        var iconEl = new PackIcon
        {
            Kind = iconKindParsed,
            Width = density.AccentIconSize, Height = density.AccentIconSize,
            Foreground = BrushFromHex(accentColor)
        };
        // The icon goes into a tinted square, so the header's first child is the tile and not the
        // bare icon.
        headerPanel.Children.Add(BuildAccentIconTile(iconEl, accentColor, density));

        var titleTb = new TextBlock
        {
            Text = headerText,
            FontWeight = FontWeights.Medium,
            FontSize = density.AccentHeaderFontSize,
            FontFamily = new FontFamily("Roboto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference, not a fixed brush, so the title colour follows a theme change at
        // runtime.
        titleTb.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");

        // Two leading spaces separate the time from the title, because the horizontal panel adds
        // no spacing of its own.
        var timeTb = new TextBlock
        {
            Text = $"  {time}",
            FontSize = density.AccentTimeFontSize,
            Opacity = 0.50,
            FontFamily = new FontFamily("Roboto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        timeTb.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");

        headerPanel.Children.Add(titleTb);
        headerPanel.Children.Add(timeTb);
        contentPanel.Children.Add(headerPanel);

        // Inline attribute block aligns under the title. Iconified labels (globe, key, room, account)
        // on light grey to distinguish them from the blue link text.
        const string iconLabelColor = "#B8B8B8";
        // A read-only RichTextBox keeps the text selectable and, through IsDocumentEnabled, makes
        // the IP hyperlink clickable. The left margin lines the text up under the title: an 18 px
        // tile plus its 8 px right margin gives 26, and a 22 px tile gives 30. The -3 top margin
        // tightens the gap below the header.
        var detailBlock = new RichTextBox
        {
            FontFamily = new FontFamily("Roboto"),
            FontSize = density.AccentTimeFontSize + 1,
            Margin = new Thickness(density.AccentIconSize <= 11 ? 26 : 30, -3, 0, 0),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            IsReadOnly = true,
            IsDocumentEnabled = true,
            IsTabStop = false,
            IsUndoEnabled = false
        };
        // With spell checking off and both scroll bars disabled, the box acts as plain inline text
        // inside the card.
        SpellCheck.SetIsEnabled(detailBlock, false);
        detailBlock.SetResourceReference(TextBoxBase.SelectionBrushProperty, "PrimaryHueMidBrush");
        ScrollViewer.SetVerticalScrollBarVisibility(detailBlock, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(detailBlock, ScrollBarVisibility.Disabled);

        // All attributes go into one paragraph so they flow and wrap together. The order is fixed:
        // IP, key, room, detail.
        var detailPara = new Paragraph { Margin = new Thickness(0) };

        // Each attribute appears only when non-empty; key, room and detail each begin with a
        // two-space spacer run.
        if (!string.IsNullOrEmpty(ip))
        {
            AddPackIconInline(detailPara, PackIconKind.Earth, iconLabelColor);
            var ipLink = new Hyperlink(new Run(ip));
            ipLink.Foreground = BrushFromHex("#42A5F5");
            // A malformed ip string can make the Uri constructor throw; the empty catch leaves
            // NavigateUri unset, and the link still shows its text.
            try { ipLink.NavigateUri = new Uri($"https://www.ipinfo.io/{ip}"); } catch { }
            // Outside a navigation host, RequestNavigate does nothing by itself. The handler
            // therefore opens the address through the shell, which needs UseShellExecute for a
            // URL. Marking the event handled stops further routing, and launch failures are
            // ignored.
            ipLink.RequestNavigate += (_, e) =>
            {
                try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
                e.Handled = true;
            };
            detailPara.Inlines.Add(ipLink);
            // Handed back to the caller through the out parameter.
            ipHyperlink = ipLink;
        }
        if (!string.IsNullOrEmpty(key))
        {
            detailPara.Inlines.Add(new Run("  "));
            AddPackIconInline(detailPara, PackIconKind.Key, iconLabelColor);
            detailPara.Inlines.Add(new Run(key));
        }
        if (!string.IsNullOrEmpty(room))
        {
            detailPara.Inlines.Add(new Run("  "));
            AddPackIconInline(detailPara, PackIconKind.RayStart, iconLabelColor);
            detailPara.Inlines.Add(new Run(room));
        }
        if (!string.IsNullOrEmpty(detail))
        {
            detailPara.Inlines.Add(new Run("  "));
            AddPackIconInline(detailPara, PackIconKind.AccountSupervisorCircle, iconLabelColor);
            detailPara.Inlines.Add(new Run(detail));
        }

        // Zero PagePadding removes the FlowDocument's default page inset, so the text starts
        // exactly at the box margin set above.
        var detailDoc = new FlowDocument { PagePadding = new Thickness(0) };
        detailDoc.Blocks.Add(detailPara);
        detailBlock.Document = detailDoc;

        contentPanel.Children.Add(detailBlock);

        cardGrid.Children.Add(contentPanel);
        card.Child = cardGrid;
        uc.Content = card;

        if (animateOnLoad)
        {
            // Slide in from -16 px while fading in.
            var slideIn = new TranslateTransform(-16, 0);
            uc.RenderTransform = slideIn;
            uc.Opacity = 0;
            // Loaded fires again after a tab switch, so the handler removes itself and the slide
            // plays once.
            void OnLoaded(object sender, RoutedEventArgs e)
            {
                uc.Loaded -= OnLoaded;
                // Stopped animations fall back to the base values, so those must be the end values.
                slideIn.X = 0; uc.Opacity = 1;
                // The slide takes 220 ms with a cubic ease-out and the fade 180 ms, so the card is
                // fully opaque before it stops moving.
                var slideAnim = new DoubleAnimation(-16, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
                var fadeAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop };
                slideIn.BeginAnimation(TranslateTransform.XProperty, slideAnim);
                uc.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
            }
            uc.Loaded += OnLoaded;
        }

        // Tag carries the copy text only when it is non-empty; otherwise it stays null.
        if (!string.IsNullOrEmpty(copyText))
        {
            uc.Tag = copyText;
        }

        return uc;
    }

    /// <summary>
    /// Embeds an 11 px icon in running text through an InlineUIContainer. Centre baseline alignment
    /// keeps it level with the text line, and the 3 px right margin separates it from the value
    /// that follows.
    /// </summary>
    private static void AddPackIconInline(Paragraph para, PackIconKind kind, string color)
    {
        var icon = new PackIcon
        {
            Kind = kind,
            Width = 11, Height = 11,
            Foreground = BrushFromHex(color),
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0)
        };
        var container = new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center };
        para.Inlines.Add(container);
    }

    /// <summary>
    /// For "#42A5F5" with the default alpha, the key is "#42A5F5|2E" and the brush is that colour
    /// at alpha 0x2E. A hex that fails to parse returns Transparent and is not cached, so it is
    /// parsed again on every call. Frozen brushes can be shared across cards.
    /// </summary>
    private static SolidColorBrush AccentTintBrush(string hex, byte alpha = 0x2E)
    {
        // Cache frozen brushes keyed by accent + alpha.
        var key = $"{hex}|{alpha:X2}";
        if (s_tintCache.TryGetValue(key, out var cached)) return cached;
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            var b = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
            b.Freeze();
            s_tintCache[key] = b;
            return b;
        }
        catch { return Brushes.Transparent; }
    }

    /// <summary>
    /// The top corner radius of 9 is the card's radius of 10 minus its 1 px border, so the hairline
    /// follows the inner curve.
    /// </summary>
    private static Border BuildAccentHairline(string accentColor)
    {
        return new Border
        {
            Height = 1,
            Background = GetHairlineBrush(accentColor),
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(9, 9, 0, 0)
        };
    }

    /// <summary>
    /// Builds a horizontal gradient in the accent colour: transparent at both ends, rising to alpha
    /// 140 between 30% and 70% of the width. An unparsable hex falls back to grey, and that grey
    /// brush is cached under the unparsed string.
    /// </summary>
    private static LinearGradientBrush GetHairlineBrush(string hex)
    {
        if (s_hairlineCache.TryGetValue(hex, out var cached)) return cached;
        Color c;
        try { c = (Color)ColorConverter.ConvertFromString(hex); } catch { c = Colors.Gray; }
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        b.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 0));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(140, c.R, c.G, c.B), 0.30));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(140, c.R, c.G, c.B), 0.70));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
        b.Freeze();
        s_hairlineCache[hex] = b;
        return b;
    }

    /// <summary>
    /// Sets the passed icon's margin and alignment so it sits centred in a square tile whose size
    /// follows the density profile, tinted with the accent at alpha 0x2E.
    /// </summary>
    private static Border BuildAccentIconTile(FrameworkElement iconEl, string accentColor, LogCastle.Services.DensityProfile d)
    {
        double tile = d.AccentIconSize <= 11 ? 18 : 22;
        iconEl.Margin = new Thickness(0);
        iconEl.HorizontalAlignment = HorizontalAlignment.Center;
        iconEl.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Width = tile,
            Height = tile,
            CornerRadius = new CornerRadius(5),
            Background = AccentTintBrush(accentColor, 0x2E),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Child = iconEl
        };
    }

    /// <summary>
    /// Freezes the brush in place and returns the same instance, so it can be used inside an
    /// initializer expression.
    /// </summary>
    private static SolidColorBrush FreezeBrush(SolidColorBrush b) { b.Freeze(); return b; }

    // MARK: - Chat Card Control
    public static ChatCardParts CreateChatCardControl(bool isGrouped, string resolvedNameColor, bool animOn, bool inlineChatOn)
    {
        // A grouped row continues the previous sender: it gets no 10 px top gap and no avatar, and
        // shows the hover time instead. The header is also hidden when inline chat is on.
        int topMargin = isGrouped ? 0 : 10;
        var nameVis = isGrouped ? Visibility.Collapsed : Visibility.Visible;
        var headerVis = (isGrouped || inlineChatOn) ? Visibility.Collapsed : Visibility.Visible;
        var hoverTimeVis = isGrouped ? Visibility.Visible : Visibility.Collapsed;

        // Starts invisible when animation is on, so the card stays hidden until the Loaded fade
        // below begins.
        var uc = new UserControl
        {
            Margin = new Thickness(0, topMargin, 0, 0),
            Opacity = animOn ? 0 : 1
        };

        var outerGrid = new Grid();
        // A fixed 40 px column holds the 30 px avatar centred; the message takes the rest of the
        // width.
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Avatar
        var avatarBorder = new Border
        {
            Name = "avatarBorder",
            Visibility = nameVis,
            Width = 30, Height = 30,
            CornerRadius = new CornerRadius(15),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top
        };

        // The avatar letter is left empty here; the caller reaches it through the returned parts.
        var avatarChar = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        avatarBorder.Child = avatarChar;
        // After the letter is in place, so the look also gives it a colour readable on the fill.
        CardTemplateHelper.ApplyAvatarAppearance(avatarBorder, resolvedNameColor);

        // Grouped-row sender timestamp under avatar (macOS hover affordance)
        var hoverTime = new TextBlock
        {
            FontSize = 8.0,
            Opacity = 0,
            FontFamily = new FontFamily("Roboto"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            TextAlignment = TextAlignment.Center,
            Visibility = hoverTimeVis
        };
        hoverTime.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");

        // Avatar and hover time share one cell and overlap. Grouped rows collapse the avatar and
        // show the time, while other rows do the opposite.
        var avatarGrid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(avatarGrid, 0);
        avatarGrid.Children.Add(avatarBorder);
        avatarGrid.Children.Add(hoverTime);

        var contentPanel = new StackPanel { Orientation = Orientation.Vertical };
        Grid.SetColumn(contentPanel, 1);

        // Header panel (name + timestamp)
        var headerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Visibility = headerVis,
            Margin = new Thickness(0, 0, 0, 1)
        };

        var chatNameBlock = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Foreground = BrushFromHex(resolvedNameColor),
            VerticalAlignment = VerticalAlignment.Center
        };
        var chatTimeBlock = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.45,
            VerticalAlignment = VerticalAlignment.Center
        };
        chatTimeBlock.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        headerPanel.Children.Add(chatNameBlock);
        headerPanel.Children.Add(chatTimeBlock);

        // Message body
        var rtb = new RichTextBox
        {
            Name = "msgBody",
            FontFamily = new FontFamily("Roboto"),
            FontSize = 15,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            IsReadOnly = true,
            IsDocumentEnabled = true,
            IsTabStop = false,
            FocusVisualStyle = null,
            ContextMenu = null,
            IsUndoEnabled = false
        };
        SpellCheck.SetIsEnabled(rtb, false);
        rtb.SetResourceReference(Control.ForegroundProperty, "MaterialDesignBody");
        ScrollViewer.SetVerticalScrollBarVisibility(rtb, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(rtb, ScrollBarVisibility.Disabled);

        var doc = new FlowDocument { PagePadding = new Thickness(0) };
        // The paragraph's default spacing is cleared so a message takes no more height than its
        // own lines.
        var para = new Paragraph();
        para.Margin = new Thickness(0);
        para.Padding = new Thickness(0);
        doc.Blocks.Add(para);
        rtb.Document = doc;

        contentPanel.Children.Add(headerPanel);
        contentPanel.Children.Add(rtb);

        outerGrid.Children.Add(avatarGrid);
        outerGrid.Children.Add(contentPanel);

        uc.Content = outerGrid;

        // Mouse events for hover time
        var fadeInAnim = new DoubleAnimation(0, 0.55, TimeSpan.FromMilliseconds(180));
        var fadeOutAnim = new DoubleAnimation(0.55, 0, TimeSpan.FromMilliseconds(250));
        uc.MouseEnter += (_, _) => hoverTime.BeginAnimation(UIElement.OpacityProperty, fadeInAnim);
        uc.MouseLeave += (_, _) => hoverTime.BeginAnimation(UIElement.OpacityProperty, fadeOutAnim);

        if (animOn)
        {
            // Loaded fires again after a tab switch, so the handler removes itself and the fade
            // plays once.
            void OnLoaded(object sender, RoutedEventArgs e)
            {
                uc.Loaded -= OnLoaded;
                // A 200 ms fade from 0 to 1.
                var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    FillBehavior = FillBehavior.Stop
                };
                // The stopped fade falls back to the base opacity, so that must be the end value.
                uc.Opacity = 1;
                uc.BeginAnimation(UIElement.OpacityProperty, anim);
            }
            uc.Loaded += OnLoaded;
        }

        // Hands back the control with its inner elements, so the caller can fill in and restyle
        // the row without searching the tree.
        return new ChatCardParts
        {
            Control = uc,
            AvatarChar = avatarChar,
            HoverTime = hoverTime,
            ChatNameBlock = chatNameBlock,
            ChatTimeBlock = chatTimeBlock,
            MsgBody = rtb,
            MsgBodyPara = para,
            HeaderPanel = headerPanel,
            ContentPanel = contentPanel,
            AvatarGrid = avatarGrid,
            AvatarBorder = avatarBorder
        };
    }
}
}
