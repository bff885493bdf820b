/*
 * Draws one AdminCardData item as a card, built entirely in code: an accent hairline, an icon
 * tile, a header with label and time, and then either a wrapped body line or a row of sign-on
 * chips in a read-only RichTextBox. When the DataContext changes, the view binds the new data,
 * rebuilds every visual through RebuildFull and, if it is loaded and AnimateIn is set, slides and
 * fades in. While loaded it listens to the data's PropertyChanged: copy text, IP lookup and font
 * settings are patched in place, and any other property triggers a full rebuild. Unloading
 * detaches the listener, and loading again rebuilds from the data because changes made in between
 * were not seen. Accent brushes are frozen and shared across instances through static caches.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.ComponentModel;
using System.Collections.Concurrent;
using MaterialDesignThemes.Wpf;
using LogCastle.Models;

namespace LogCastle.Views
{
    public sealed class AdminCardView : UserControl
    {
        /// <summary>
        /// Top one-pixel accent strip; every rebuild swaps in a brush from BuildHairlineBrush.
        /// </summary>
        private readonly Border _hairline;
        private readonly Border _iconTile;
        private readonly StackPanel _headerRow;
        private readonly PackIcon _headerIcon;
        private readonly TextBlock _headerLabel;
        private readonly TextBlock _timeLabel;
        private readonly TextBlock _bodyBlock;
        /// <summary>
        /// Read-only rich text box for the sign-on chips; after a rebuild, at most one of it and
        /// _bodyBlock is visible.
        /// </summary>
        private readonly RichTextBox _chipRtb;
        /// <summary>
        /// Single paragraph whose inlines BuildSignOnChips clears and refills.
        /// </summary>
        private readonly Paragraph _chipPara;
        private readonly StackPanel _contentStack;
        
        /// <summary>
        /// Link of the current IP chip, kept so a later IpLookup change can add its tooltip without
        /// a rebuild; cleared when the chips, the data or the load state change.
        /// </summary>
        private Hyperlink? _ipHyperlink;
        /// <summary>
        /// Shared frozen low-alpha white fill and border, so every card uses the same two brush
        /// instances.
        /// </summary>
        private static readonly SolidColorBrush s_glassSurface = FreezeBrush(new SolidColorBrush(Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF)));
        private static readonly SolidColorBrush s_glassBorder  = FreezeBrush(new SolidColorBrush(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF)));
        /// <summary>
        /// Tint brushes are keyed by accent hex plus alpha, and hairline gradients by hex alone;
        /// both caches are static, so all cards reuse one frozen brush per color.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SolidColorBrush> s_tintCache = new();
        private static readonly ConcurrentDictionary<string, LinearGradientBrush> s_hairlineCache = new();
        /// <summary>
        /// Detach action for the PropertyChanged handler; a non-null value means a subscription is
        /// live, and SubscribeINPC uses this to avoid subscribing twice.
        /// </summary>
        private Action? _unsubscribeINPC;
        private AdminCardData? _boundData;

        private const string ChipIconColor = "#B8B8B8";

        /// <summary>
        /// A frozen brush is read-only, so one instance can be shared across all cards and threads.
        /// </summary>
        private static SolidColorBrush FreezeBrush(SolidColorBrush b) { b.Freeze(); return b; }

        public AdminCardView()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            Margin = new Thickness(12, 3, 12, 3);
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = s_glassSurface,
                BorderThickness = new Thickness(1),
                BorderBrush = s_glassBorder,
                Padding = new Thickness(10, 7, 10, 7),
            };

            var root = new Grid();
            // The negative margins cancel the card's 10,7 padding, so the strip lies on the card's
            // top edge; its radius of 9 is the card's radius of 10 less the 1-pixel border.
            _hairline = new Border
            {
                Height = 1,
                VerticalAlignment = VerticalAlignment.Top,
                CornerRadius = new CornerRadius(9, 9, 0, 0),
                Margin = new Thickness(-10, -7, -10, 0),
            };
            root.Children.Add(_hairline);

            _contentStack = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            // Top row: icon tile + label + time
            _headerRow = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            
            _headerIcon = new PackIcon
            {
                Width = 13, Height = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            _iconTile = new Border
            {
                Width = 22, Height = 22,
                Child = _headerIcon,
                CornerRadius = new CornerRadius(5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            _headerRow.Children.Add(_iconTile);
            
            _headerLabel = new TextBlock
            {
                FontWeight = FontWeights.Medium, FontSize = 12.0,
                FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Dynamic resource references let the foreground follow theme changes instead of being
            // fixed at construction.
            _headerLabel.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
            _headerRow.Children.Add(_headerLabel);
            _timeLabel = new TextBlock
            {
                FontSize = 10.0, Opacity = 0.5,
                FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            _timeLabel.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
            _headerRow.Children.Add(_timeLabel);
            _contentStack.Children.Add(_headerRow);

            // Body text (Non-sign-on)
            _bodyBlock = new TextBlock
            {
                FontSize     = 13,
                FontFamily   = new System.Windows.Media.FontFamily("Roboto"),
                TextWrapping = TextWrapping.Wrap,
                Opacity      = 0.88,
                Visibility   = Visibility.Collapsed,
                Margin       = new Thickness(30, 0, 0, 0) // Align under icon tile
            };
            _bodyBlock.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
            // The 30-pixel left margin on the body and the chips equals the 22-pixel icon tile
            // plus its 8-pixel right margin, so both start under the header label.
            _contentStack.Children.Add(_bodyBlock);

            // Chip RichTextBox (Sign-on)
            _chipRtb = new RichTextBox
            {
                FontFamily                = new System.Windows.Media.FontFamily("Roboto"),
                FontSize                  = 11.0,
                Margin                    = new Thickness(30, -3, 0, 0), 
                Padding                   = new Thickness(0),
                BorderThickness           = new Thickness(0),
                Background                = Brushes.Transparent,
                IsReadOnly                = true,
                IsDocumentEnabled         = true,
                IsTabStop                 = false,
                Visibility                = Visibility.Collapsed,
                IsUndoEnabled             = false,
            };
            // Spell check, scroll bars and tab stop are turned off so the box acts as static text
            // that can still be selected, with a clickable link.
            SpellCheck.SetIsEnabled(_chipRtb, false);
            _chipRtb.SetResourceReference(TextBoxBase.SelectionBrushProperty, "PrimaryHueMidBrush");
            ScrollViewer.SetVerticalScrollBarVisibility(_chipRtb,   ScrollBarVisibility.Disabled);
            ScrollViewer.SetHorizontalScrollBarVisibility(_chipRtb, ScrollBarVisibility.Disabled);
            // Zero paragraph margin and zero page padding remove the flow document's default
            // spacing, keeping the chip text level with the rest of the card.
            _chipPara           = new Paragraph { Margin = new Thickness(0) };
            _chipRtb.Document   = new FlowDocument(_chipPara) { PagePadding = new Thickness(0) };
            _contentStack.Children.Add(_chipRtb);

            root.Children.Add(_contentStack);
            card.Child = root;
            Content = card;

            // DataContextChanged binds the data and rebuilds, while Loaded and Unloaded attach and
            // detach the data's PropertyChanged handler.
            DataContextChanged += OnDataContextChanged;
            Loaded   += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Changes made while unloaded were not observed, so the card is rebuilt from its data.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // SubscribeINPC does nothing when no data is bound or a handler is already attached,
            // so repeated Loaded events attach only once.
            SubscribeINPC();
            if (_boundData != null) RebuildFull(_boundData);
        }
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // After detaching, the data's event no longer references this card; OnLoaded attaches
            // again and rebuilds.
            UnsubscribeINPC();
            _ipHyperlink = null;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old data is detached before _boundData is replaced, because the captured closure
            // removes the handler from that old instance.
            UnsubscribeINPC();
            _boundData   = null;
            _ipHyperlink = null;

            // Any context that is not AdminCardData, including null, leaves the card unbound with
            // no rebuild.
            if (DataContext is not AdminCardData data) return;
            _boundData = data;
            // When the card is not loaded, subscribing waits for OnLoaded, which also rebuilds.
            if (IsLoaded) SubscribeINPC();

            RebuildFull(data);

            if (IsLoaded)
            {
                // Slides in from 16 pixels to the left to 0 over 220 ms with ease-out and fades
                // from 0 to 1 over 180 ms; HoldEnd keeps the final position and opacity.
                if (data.AnimateIn)
                {
                    var xform = new TranslateTransform(-16, 0);
                    RenderTransform = xform;
                    Opacity = 0;

                    var easeX = new CubicEase { EasingMode = EasingMode.EaseOut };
                    xform.BeginAnimation(TranslateTransform.XProperty,
                        new DoubleAnimation(-16, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeX, FillBehavior = FillBehavior.HoldEnd });
                        
                    BeginAnimation(OpacityProperty,
                        new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.HoldEnd });
                }
                else
                {
                    // Clears any slide transform left by an earlier animated item on this view and
                    // sets full opacity.
                    Opacity = 1;
                    RenderTransform = null;
                }
            }
        }

        private void SubscribeINPC()
        {
            if (_boundData == null || _unsubscribeINPC != null) return;
            // Capturing the data in a local makes the detach action target this instance even
            // after _boundData changes.
            var data = _boundData;
            data.PropertyChanged += OnDataPropertyChanged;
            _unsubscribeINPC = () => data.PropertyChanged -= OnDataPropertyChanged;
        }
        private void UnsubscribeINPC() { _unsubscribeINPC?.Invoke(); _unsubscribeINPC = null; }

        private void OnDataPropertyChanged(object? s, PropertyChangedEventArgs ev)
        {
            // Changes made while unloaded are ignored because OnLoaded rebuilds everything; events
            // from an object that is no longer bound are ignored as well.
            if (!IsLoaded) return;
            if (_boundData != (s as AdminCardData)) return;

            // Any name not listed, including null, falls to the default branch and rebuilds the
            // whole card.
            switch (ev.PropertyName)
            {
                case nameof(AdminCardData.CopyText):
                    Tag = _boundData!.CopyText;
                    break;
                case nameof(AdminCardData.IpLookup):
                    // Only an existing link is patched; if the card is not in chip form or the
                    // lookup is null, nothing changes.
                    if (_ipHyperlink != null && _boundData!.IpLookup != null)
                        ChatRenderer.ApplyIpTooltip(_ipHyperlink, _boundData.IpLookup);
                    break;
                case nameof(AdminCardData.FontSize):
                    ApplyFontSize(_boundData!.FontSize);
                    break;
                case nameof(AdminCardData.FontFamily):
                    ApplyFontFamily(_boundData!.FontFamily);
                    break;
                case nameof(AdminCardData.FontWeight):
                    ApplyFontWeight(_boundData!.FontWeight);
                    break;
                case nameof(AdminCardData.FontStyle):
                    ApplyFontStyle(_boundData!.FontStyle);
                    break;
                default:
                    RebuildFull(_boundData!);
                    break;
            }
        }

        private void RebuildFull(AdminCardData data)
        {
            // Tag carries this card's copy text; it is refreshed on every rebuild and on each
            // CopyText change.
            Tag = data.CopyText;

            // An invalid accent hex falls back to white here, to gray in the hairline and to
            // transparent in the icon tile.
            var accent = BrushFromHex(data.AccentColorHex);

            _hairline.Background = BuildHairlineBrush(data.AccentColorHex);
            _iconTile.Background = BuildAccentTintBrush(data.AccentColorHex);
            _headerIcon.Foreground = accent;
            _headerIcon.Kind       = ParseIconKind(data.IconKind);

            _headerLabel.Text = data.HeaderText;
            // The two leading spaces separate the time from the header label, which sits right
            // beside it in the same row.
            _timeLabel.Text   = "  " + data.TimeStripped;

            // Font settings are applied on every rebuild, so a new item picks up the current size,
            // family, weight and style.
            ApplyFontFamily(data.FontFamily);
            ApplyFontSize(data.FontSize);
            ApplyFontWeight(data.FontWeight);
            ApplyFontStyle(data.FontStyle);

            // Sign-on cards show chips; other cards show the body text or, when it is empty, only
            // the header, and the header's bottom margin is set to 4, 3 or 0 to match.
            if (data.IsSignOnShape)
            {
                _bodyBlock.Visibility = Visibility.Collapsed;
                _chipRtb.Visibility = Visibility.Visible;
                _headerRow.Margin = new Thickness(0, 0, 0, 4);

                BuildSignOnChips(data);
            }
            else
            {
                // Hide chip RTB
                _chipRtb.Visibility  = Visibility.Collapsed;
                
                if (string.IsNullOrEmpty(data.BodyText))
                {
                    _bodyBlock.Visibility = Visibility.Collapsed;
                    _headerRow.Margin = new Thickness(0);
                }
                else
                {
                    _bodyBlock.Text       = data.BodyText;
                    _bodyBlock.Visibility = Visibility.Visible;
                    _headerRow.Margin = new Thickness(0, 0, 0, 3);
                }
            }
        }

        /// <summary>
        /// Scales each element from its first-seen size by newSize / 13 and stores that base in the
        /// element's Tag so repeated calls don't compound; for example, a header base of 12 at size
        /// 16 becomes 12 × 16 / 13 ≈ 14.77 and returns to 12 at size 13.
        /// </summary>
        private void ApplyFontSize(double newSize)
        {
            // Tag holds the base original size.
            void ScaleText(TextBlock tb, double size)
            {
                var baseSize = tb.Tag is double s ? s : tb.FontSize;
                if (!(tb.Tag is double)) tb.Tag = baseSize;
                tb.FontSize = baseSize * (size / 13.0);
            }

            ScaleText(_headerLabel, newSize);
            ScaleText(_timeLabel, newSize);
            ScaleText(_bodyBlock, newSize);

            // The chip box is scaled the same way: a base of 11 at size 26 gives 22.
            var chipBase = _chipRtb.Tag is double cs ? cs : _chipRtb.FontSize;
            if (!(_chipRtb.Tag is double)) _chipRtb.Tag = chipBase;
            _chipRtb.FontSize = chipBase * (newSize / 13.0);
        }

        private void ApplyFontFamily(string familyName)
        {
            // One FontFamily instance is shared by all four text elements.
            var family = new System.Windows.Media.FontFamily(familyName);
            _headerLabel.FontFamily = family;
            _timeLabel.FontFamily = family;
            _bodyBlock.FontFamily = family;
            _chipRtb.FontFamily = family;
        }

        private void ApplyFontWeight(string weightName)
        {
            var weight = ParseFontWeight(weightName);
            _headerLabel.FontWeight = weight;
            _timeLabel.FontWeight = weight;
            _bodyBlock.FontWeight = weight;
            _chipRtb.FontWeight = weight;
        }

        private void ApplyFontStyle(string styleName)
        {
            var style = ParseFontStyle(styleName);
            _headerLabel.FontStyle = style;
            _timeLabel.FontStyle = style;
            _bodyBlock.FontStyle = style;
            _chipRtb.FontStyle = style;
        }

        /// <summary>
        /// Names must match exactly, including case; anything else, including an empty string,
        /// gives Regular.
        /// </summary>
        private static FontWeight ParseFontWeight(string name) => name switch
        {
            "Thin" => FontWeights.Thin,
            "ExtraLight" => FontWeights.ExtraLight,
            "Light" => FontWeights.Light,
            "Regular" => FontWeights.Regular,
            "Medium" => FontWeights.Medium,
            "SemiBold" => FontWeights.SemiBold,
            "Bold" => FontWeights.Bold,
            "ExtraBold" => FontWeights.ExtraBold,
            "Black" => FontWeights.Black,
            _ => FontWeights.Regular
        };

        /// <summary>
        /// Only Italic and Oblique are recognised; every other name gives Normal.
        /// </summary>
        private static FontStyle ParseFontStyle(string name) => name switch
        {
            "Italic" => FontStyles.Italic,
            "Oblique" => FontStyles.Oblique,
            _ => FontStyles.Normal
        };

        /// <summary>
        /// Builds the sign-on chip row in the RichTextBox.
        /// Each chip = small icon + key text, separated by spaces.
        /// </summary>
        private void BuildSignOnChips(AdminCardData data)
        {
            // Clearing the inlines and the saved link first means a rebuild never leaves old chips
            // behind or updates a link that is no longer shown.
            _chipPara.Inlines.Clear();
            _ipHyperlink = null;

            void AddChip(string text, PackIconKind kind)
            {
                // An empty field produces no chip; every other chip is a two-space separator, a
                // grey icon and its text.
                if (string.IsNullOrEmpty(text)) return;
                
                _chipPara.Inlines.Add(new Run("  "));
                
                AddPackIconInline(_chipPara, kind, ChipIconColor);
                _chipPara.Inlines.Add(new Run(text));
            }

            var IP  = data.IP;
            var reg = data.RegKey;
            var room = data.Room;
            var det = data.Detail;

            // The IP chip, when present, comes first with no leading separator and is a hyperlink
            // rather than plain text.
            if (!string.IsNullOrEmpty(IP))
            {
                AddPackIconInline(_chipPara, PackIconKind.ServerNetwork, ChipIconColor); // neutral ip color
                var hl = new Hyperlink();
                hl.Inlines.Add(new Run(IP));
                hl.Foreground = BrushFromHex("#42A5F5");
                // If the address does not form a valid URI, NavigateUri stays unset and the link
                // is still shown.
                try { hl.NavigateUri = new Uri($"https://www.ipinfo.io/{IP}"); }
                catch { }
                // Shell execution hands the address to the system's default handler; any failure
                // is swallowed, and the event is marked handled either way.
                hl.RequestNavigate += static (_, e) =>
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true }); }
                    catch { }
                    e.Handled = true;
                };
                // If the lookup is already available, the tooltip is applied now; otherwise the
                // IpLookup change handler applies it later through _ipHyperlink.
                if (data.IpLookup != null)
                    ChatRenderer.ApplyIpTooltip(hl, data.IpLookup);
                _chipPara.Inlines.Add(hl);
                _ipHyperlink = hl;
            }

            AddChip(reg, PackIconKind.ShieldLockOutline);
            AddChip(room, PackIconKind.DoorOpen);
            AddChip(det, PackIconKind.ArrowDecision);
        }

        private static void AddPackIconInline(Paragraph para, PackIconKind kind, string color)
        {
            // Each call creates a new icon control, since a UI element can have only one parent in
            // the tree.
            var icon = new PackIcon
            {
                Kind = kind,
                Width = 11,
                Height = 11,
                Foreground = BrushFromHex(color),
                Opacity = 0.60,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 3, 0)
            };
            
            // Center the icon on the text line instead of the baseline.
            para.Inlines.Add(new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center });
        }

        private static PackIconKind ParseIconKind(string name)
        {
            // Names are parsed case-sensitively; an unknown or empty name gives ShieldAccount.
            if (Enum.TryParse<PackIconKind>(name, out var k)) return k;
            return PackIconKind.ShieldAccount;
        }

        /// <summary>
        /// Creates a new frozen brush on every call, with no caching; an unparsable string returns
        /// the shared white brush.
        /// </summary>
        private static SolidColorBrush BrushFromHex(string hex)
        {
            try
            {
                var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                b.Freeze(); return b;
            }
            catch { return Brushes.White; }
        }

        private static SolidColorBrush BuildAccentTintBrush(string hex, byte alpha = 46)
        {
            // The key joins the hex and the alpha as two hex digits, so the default alpha of 46
            // gives a key like "#4CAF50|2E".
            var key = $"{hex}|{alpha:X2}";
            if (s_tintCache.TryGetValue(key, out var cached)) return cached;
            try
            {
                var baseColor = (Color)ColorConverter.ConvertFromString(hex);
                var tintColor = Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
                var brush = new SolidColorBrush(tintColor);
                brush.Freeze();
                // Only successful parses are cached; a bad hex returns transparent and is parsed
                // again on the next call.
                s_tintCache[key] = brush;
                return brush;
            }
            catch { return Brushes.Transparent; }
        }

        private static LinearGradientBrush BuildHairlineBrush(string hex)
        {
            // The cache is keyed by hex alone; a bad hex is drawn and cached as a gray gradient.
            if (s_hairlineCache.TryGetValue(hex, out var cached)) return cached;
            Color baseColor;
            try { baseColor = (Color)ColorConverter.ConvertFromString(hex); }
            catch { baseColor = Colors.Gray; }
            // Horizontal gradient across the strip: transparent at both ends, with the accent at
            // alpha 0x8C from 30% to 70%.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0)
            };
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, baseColor.R, baseColor.G, baseColor.B), 0.0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x8C, baseColor.R, baseColor.G, baseColor.B), 0.30));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x8C, baseColor.R, baseColor.G, baseColor.B), 0.70));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, baseColor.R, baseColor.G, baseColor.B), 1.0));
            brush.Freeze();
            s_hairlineCache[hex] = brush;
            return brush;
        }
    }
}
