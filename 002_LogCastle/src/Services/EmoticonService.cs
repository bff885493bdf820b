using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LogCastle.Services;

public sealed partial class EmoticonService
{
    /// <summary>
    /// The emoji of a shortcode drawn as text at the given size, for the reaction picker and the
    /// reaction pills; null for a shortcode the table does not know.
    /// </summary>
    public UIElement? CreatePickerImage(string shortcode, int size)
    {
        var emoji = GetEmoji(shortcode);
        if (emoji is null) return null;
        var text = new TextBlock
        {
            Text = emoji,
            FontFamily = new FontFamily("Segoe UI Emoji"),
            // A line of text is about 1.25 em tall, so 0.8 em keeps the glyph within a size-square
            // tile.
            FontSize = size * 0.8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        return text;
    }
}
