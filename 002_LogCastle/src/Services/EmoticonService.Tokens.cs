namespace LogCastle.Services;

/// <summary>
/// The WPF-free half of the emoticon service: the shortcode table and the tokenizer that splits
/// chat text into plain text and emotes. Shortcodes are written without colons ("smile"); in chat
/// they appear as ":smile:".
/// </summary>
public sealed partial class EmoticonService
{
    public enum Category { Faces, Hands, Symbols }

    /// <summary>A piece of chat text: either plain text or, when IsEmote, the emoji of a shortcode.</summary>
    public sealed record EmoteToken(bool IsEmote, string Text);

    // Table order is picker order.
    private static readonly (string Shortcode, string Emoji, Category Category)[] s_table =
    {
        ("smile", "\U0001F604", Category.Faces),
        ("grin", "\U0001F601", Category.Faces),
        ("joy", "\U0001F602", Category.Faces),
        ("wink", "\U0001F609", Category.Faces),
        ("blush", "\U0001F60A", Category.Faces),
        ("heart_eyes", "\U0001F60D", Category.Faces),
        ("thinking", "\U0001F914", Category.Faces),
        ("neutral_face", "\U0001F610", Category.Faces),
        ("sob", "\U0001F62D", Category.Faces),
        ("angry", "\U0001F620", Category.Faces),
        ("open_mouth", "\U0001F62E", Category.Faces),
        ("sunglasses", "\U0001F60E", Category.Faces),
        ("thumbsup", "\U0001F44D", Category.Hands),
        ("thumbsdown", "\U0001F44E", Category.Hands),
        ("clap", "\U0001F44F", Category.Hands),
        ("wave", "\U0001F44B", Category.Hands),
        ("pray", "\U0001F64F", Category.Hands),
        ("ok_hand", "\U0001F44C", Category.Hands),
        ("muscle", "\U0001F4AA", Category.Hands),
        ("raised_hands", "\U0001F64C", Category.Hands),
        ("heart", "\u2764", Category.Symbols),
        ("fire", "\U0001F525", Category.Symbols),
        ("star", "\u2B50", Category.Symbols),
        ("tada", "\U0001F389", Category.Symbols),
        ("100", "\U0001F4AF", Category.Symbols),
        ("check", "\u2705", Category.Symbols),
        ("x", "\u274C", Category.Symbols),
        ("question", "\u2753", Category.Symbols),
    };

    private static readonly Dictionary<string, string> s_emojiByShortcode =
        s_table.ToDictionary(e => e.Shortcode, e => e.Emoji, StringComparer.Ordinal);

    public EmoticonService() { }

    public IEnumerable<string> GetShortcodesByCategory(Category cat) =>
        s_table.Where(e => e.Category == cat).Select(e => e.Shortcode);

    /// <summary>The emoji of a shortcode, or null when the table has no such shortcode.</summary>
    public static string? GetEmoji(string shortcode) =>
        s_emojiByShortcode.TryGetValue(shortcode, out var emoji) ? emoji : null;

    /// <summary>
    /// Splits text at every known ":shortcode:". Unknown shortcodes stay in the text as typed, so
    /// "a :nope: b" is one text token.
    /// </summary>
    public IEnumerable<EmoteToken> TokenizeForDescriptors(string text)
    {
        int textStart = 0;
        int open = text.IndexOf(':');
        while (open >= 0)
        {
            int close = text.IndexOf(':', open + 1);
            if (close < 0) break;
            var emoji = GetEmoji(text[(open + 1)..close]);
            if (emoji is null)
            {
                // The closing colon may open the next shortcode, as in "10:30 :smile:".
                open = close;
                continue;
            }
            if (open > textStart) yield return new EmoteToken(false, text[textStart..open]);
            yield return new EmoteToken(true, emoji);
            textStart = close + 1;
            open = text.IndexOf(':', textStart);
        }
        if (textStart < text.Length) yield return new EmoteToken(false, text[textStart..]);
    }
}
