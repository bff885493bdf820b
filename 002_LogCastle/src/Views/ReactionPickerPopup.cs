/*
 * Builds a one-off popup under a given element, holding emoticon buttons in three category
 * sections with at most sixteen per section. Show creates an instance and opens it right away.
 * Clicking a tile closes the popup and then hands that tile's shortcode to the caller's callback.
 * Because StaysOpen is false, a click outside the popup closes it without calling back. When
 * App.Emoticons is null, a short text line replaces the sections.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LogCastle.Services;
using WmBrushes = System.Windows.Media.Brushes;
using WmCursors = System.Windows.Input.Cursors;
using WmFontWeights = System.Windows.FontWeights;
using WmPopup = System.Windows.Controls.Primitives.Popup;
using WpfGrid = System.Windows.Controls.Grid;
using WpfSize = System.Windows.Size;
using WpfStackPanel = System.Windows.Controls.StackPanel;

namespace LogCastle.Views;

/// <summary>
/// Reaction picker popup. Shows emoticon tiles grouped by category;
/// clicking a tile closes the popup and reports its shortcode.
/// </summary>
public sealed class ReactionPickerPopup
{
    /// <summary>
    /// Created once per Show call; every tile's click handler closes this same popup.
    /// </summary>
    private readonly WmPopup _popup;

    public static void Show(UIElement placementTarget, Action<string> onSelected)
    {
        var picker = new ReactionPickerPopup(placementTarget, onSelected);
        picker._popup.IsOpen = true;
    }

    private ReactionPickerPopup(UIElement placementTarget, Action<string> onSelected)
    {
        // The Fade animation and the rounded card corners both depend on AllowsTransparency;
        // VerticalOffset leaves a 4-unit gap below the target.
        _popup = new WmPopup
        {
            PlacementTarget = placementTarget,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
            HorizontalOffset = 0,
            VerticalOffset = 4,
        };

        var card = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true,
        };
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "MaterialDesignPaper");
        card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "MaterialDesignDivider");

        // The fixed width sets the layout of every section. Each tile takes 26 plus 1 of margin on
        // each side, which is 28, so 240 fits 8 tiles per row and a full section of 16 wraps into
        // two rows.
        var content = new WpfStackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            Width = 240,
        };

        // Null means there is no emoticon service to draw from, so a notice is shown instead of
        // any tiles.
        var emoticons = App.Emoticons;
        if (emoticons == null)
        {
            content.Children.Add(new TextBlock { Text = "Emoji unavailable", Margin = new Thickness(8), Opacity = 0.6, FontSize = 12 });
        }
        else
        {
            content.Children.Add(BuildCategoryGrid(emoticons, EmoticonService.Category.Faces, "Faces", onSelected));
            content.Children.Add(BuildCategoryGrid(emoticons, EmoticonService.Category.Hands, "Hands", onSelected));
            content.Children.Add(BuildCategoryGrid(emoticons, EmoticonService.Category.Symbols, "Symbols", onSelected));
        }

        card.Child = content;
        _popup.Child = card;
    }

    private FrameworkElement BuildCategoryGrid(EmoticonService svc, EmoticonService.Category cat,
        string label, Action<string> onSelected)
    {
        var section = new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new Thickness(0, 0, 0, 4) };

        var header = new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = WmFontWeights.Medium,
            Opacity = 0.55,
            Margin = new Thickness(2, 2, 0, 4),
        };
        header.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        section.Children.Add(header);

        var wrap = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The cap of 16 applies before images are made, so a shortcode without an image leaves a
        // gap in the count rather than being replaced by the next one.
        var shortcodes = svc.GetShortcodesByCategory(cat).Take(16).ToList();
        foreach (var sc in shortcodes)
        {
            var img = svc.CreatePickerImage(sc, 22);
            if (img == null) continue;

            var btn = new Button
            {
                Width = 26,
                Height = 26,
                Margin = new Thickness(1),
                Padding = new Thickness(0),
                Background = WmBrushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = $":{sc}:",
                Cursor = WmCursors.Hand,
                Content = img,
            };
            // Clearing the style drops the theme's button template so the transparent, unpadded
            // look set above applies as written.
            btn.Style = null;
            // Hover brings in the card brush through a resource reference; leaving restores
            // transparency.
            btn.MouseEnter += (_, _) => btn.SetResourceReference(Control.BackgroundProperty, "MaterialDesign.Brush.Card.Background");
            btn.MouseLeave += (_, _) => btn.Background = WmBrushes.Transparent;
            btn.Click += (_, _) =>
            {
                // The popup closes before the callback runs, so it is already gone whatever the
                // callback does.
                _popup.IsOpen = false;
                onSelected(sc);
            };
            wrap.Children.Add(btn);
        }

        section.Children.Add(wrap);
        return section;
    }
}
