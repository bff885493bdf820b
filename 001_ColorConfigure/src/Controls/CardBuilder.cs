using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace ColorConfigure.Controls
{
    /// <summary>
    /// Builds the modern message cards of the preview panes out of plain elements, with every
    /// colour set on the element itself, so that LogCastle can place the same cards in its own
    /// windows without any resource dictionary.
    /// </summary>
    public static class CardBuilder
    {
        /// <summary>
        /// Cards are nearly opaque, so their text stays readable over every chat background the
        /// Background tab can choose, including none at all.
        /// </summary>
        private static readonly Brush CardBackground = Frozen(Color.FromArgb(0xE6, 0x26, 0x26, 0x26));
        private static readonly Brush CardBorder = Frozen(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
        private static readonly Brush TimeBrush = Frozen(Color.FromRgb(0xA0, 0xA0, 0xA0));
        private static readonly Brush TextBrush = Frozen(Color.FromRgb(0xE0, 0xE0, 0xE0));

        private const string DefaultPillIcon = "AccountArrowRight";
        private const string DefaultPillColor = "#1A808080";

        /// <summary>
        /// A chat message: name and time on top, the message below. The time is painted in
        /// signatureVerifiedHex, and nameSignatureGreen adds a verified mark of that colour after the
        /// name, which is how the "Time" preview shows its live colour.
        /// </summary>
        public static FrameworkElement BuildChatCard(string name, string time, string message, string nameColor,
            string messageColor, bool nameSignatureGreen, string signatureVerifiedHex)
        {
            var signatureBrush = BrushOf(signatureVerifiedHex);
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(Text(name, BrushOf(nameColor), bold: true));
            if (nameSignatureGreen && Icon("CheckDecagram", signatureBrush, 14) is PackIcon mark)
            {
                mark.Margin = new Thickness(4, 0, 0, 0);
                header.Children.Add(mark);
            }
            header.Children.Add(Time(time, signatureBrush));
            return Card(header, Body(message, BrushOf(messageColor)));
        }

        /// <summary>
        /// A whisper: the icon named by iconKind before the name, an outline in the name colour, and
        /// the message below. An icon name that PackIconKind does not hold shows no icon.
        /// </summary>
        public static FrameworkElement BuildWhisperCard(string name, string time, string message, string nameColor,
            string messageColor, string iconKind)
        {
            var nameBrush = BrushOf(nameColor);
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            if (Icon(iconKind, nameBrush, 16) is PackIcon icon)
            {
                icon.Margin = new Thickness(0, 0, 6, 0);
                header.Children.Add(icon);
            }
            header.Children.Add(Text(name, nameBrush, bold: true));
            header.Children.Add(Time(time, TimeBrush));

            var card = Card(header, Body(message, BrushOf(messageColor)));
            if (nameBrush != null) card.BorderBrush = nameBrush;
            return card;
        }

        /// <summary>
        /// The third argument is either the pill colour, when it parses as a colour, with the
        /// default icon, or an icon name with the default colour.
        /// </summary>
        public static Border BuildEventPill(string verb, string name, string iconKindOrColor, string time)
        {
            return ChatMessageBuilder.ParseColor(iconKindOrColor) != null
                ? BuildEventPill(verb, name, DefaultPillIcon, iconKindOrColor, time)
                : BuildEventPill(verb, name, iconKindOrColor, DefaultPillColor, time);
        }

        /// <summary>
        /// A small centred pill reading "name verb" and the time. colorHex fills the pill, usually a
        /// faint tint such as #1A808080, and the icon uses the same colour fully opaque so it stays
        /// visible.
        /// </summary>
        public static Border BuildEventPill(string verb, string name, string iconKind, string colorHex, string time)
        {
            var color = ChatMessageBuilder.ParseColor(colorHex);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var iconBrush = color is Color c ? new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B)) : null;
            if (Icon(iconKind, iconBrush, 14) is PackIcon icon)
            {
                icon.Margin = new Thickness(0, 0, 6, 0);
                row.Children.Add(icon);
            }
            row.Children.Add(Text($"{name} {verb}".Trim(), TextBrush, bold: false, size: 12));
            row.Children.Add(Time(time, TimeBrush));

            return new Border
            {
                Child = row,
                Background = color is Color fill ? new SolidColorBrush(fill) : null,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// A status card: an accent bar and an icon tile in accentHex, then the header with the time
        /// and the body. A non-empty copyText adds a right-click "Copy" item that copies it.
        /// </summary>
        public static FrameworkElement BuildAccentCard(string header, string body, string time, string accentHex,
            string iconKind, string copyText)
        {
            var accent = ChatMessageBuilder.ParseColor(accentHex);
            var accentBrush = BrushOf(accentHex);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            grid.Children.Add(new Border
            {
                Width = 4,
                CornerRadius = new CornerRadius(2),
                Background = accentBrush,
                Margin = new Thickness(0, 0, 10, 0)
            });

            var tile = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(6),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 10, 0),
                // The tile is a faint wash of the accent behind the full-colour icon.
                Background = accent is Color a ? new SolidColorBrush(Color.FromArgb(0x33, a.R, a.G, a.B)) : null
            };
            if (Icon(iconKind, accentBrush, 18) is PackIcon icon)
            {
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.VerticalAlignment = VerticalAlignment.Center;
                tile.Child = icon;
            }
            Grid.SetColumn(tile, 1);
            grid.Children.Add(tile);

            var headRow = new DockPanel();
            var timeBlock = Time(time, TimeBrush);
            DockPanel.SetDock(timeBlock, Dock.Right);
            headRow.Children.Add(timeBlock);
            headRow.Children.Add(Text(header, accentBrush, bold: true));

            var text = new StackPanel();
            text.Children.Add(headRow);
            text.Children.Add(Body(body, TextBrush));
            Grid.SetColumn(text, 2);
            grid.Children.Add(text);

            var card = Card(grid);
            if (!string.IsNullOrEmpty(copyText))
            {
                var copy = new MenuItem { Header = "Copy" };
                copy.Click += (_, _) => Clipboard.SetText(copyText);
                card.ContextMenu = new ContextMenu();
                card.ContextMenu.Items.Add(copy);
            }
            return card;
        }

        private static Border Card(params UIElement[] rows)
        {
            var panel = new StackPanel();
            foreach (var row in rows) panel.Children.Add(row);
            return new Border
            {
                Child = panel,
                Background = CardBackground,
                BorderBrush = CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(8, 4, 8, 4)
            };
        }

        private static TextBlock Text(string text, Brush? foreground, bool bold, double size = 13)
        {
            return new TextBlock
            {
                Text = text,
                // An unparsable colour falls back to the card's text colour rather than the black
                // that a RichTextBox would hand down.
                Foreground = foreground ?? TextBrush,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontSize = size,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private static TextBlock Time(string time, Brush? foreground)
        {
            var block = Text(time, foreground ?? TimeBrush, bold: false, size: 11);
            block.Margin = new Thickness(8, 0, 0, 0);
            return block;
        }

        private static TextBlock Body(string message, Brush? foreground)
        {
            var block = Text(message, foreground, bold: false);
            block.TextWrapping = TextWrapping.Wrap;
            block.Margin = new Thickness(0, 4, 0, 0);
            return block;
        }

        private static PackIcon? Icon(string iconKind, Brush? foreground, double size)
        {
            if (!Enum.TryParse<PackIconKind>(iconKind, out var kind)) return null;
            var icon = new PackIcon { Kind = kind, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            icon.Foreground = foreground ?? TextBrush;
            return icon;
        }

        private static Brush? BrushOf(string? hex)
        {
            return ChatMessageBuilder.ParseColor(hex) is Color c ? new SolidColorBrush(c) : null;
        }

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
