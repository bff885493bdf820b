using System.IO;
using System.Text.RegularExpressions;
using LogCastle.Models;

namespace LogCastle.Services;

/// <summary>
/// Pure inline-descriptor builder. It never touches WPF controls and never
/// waits on the network, so it may run on the UI thread. The UI thread consumes the resulting
/// List&lt;InlineDescriptor&gt; and materialises real WPF inlines.
/// </summary>
public static class InlineDescriptorBuilder
{
    /// <summary>
    /// Build a descriptor list for a chat body. Returns null if markdown
    /// is enabled and detected (caller will use the markdown path).
    /// The text takes textColor, or the chat card colour when none is given.
    /// </summary>
    public static List<InlineDescriptor>? Build(string body, LogCastleConfig cfg,
        AppState state, bool fireKeywordSound, string? textColor = null)
    {
        // If the body contains markdown, prefer the MarkdownRenderer path
        // instead of the inline-run path.
        if (cfg.Markdown && MarkdownRenderer.DetectMarkdown(body))
            return null;

        var chatColor = textColor ?? ThemeService.GetCardFontColor();
        var result = new List<InlineDescriptor>();
        // Both CRLF and LF count as breaks, and empty lines are kept so blank lines survive as
        // line breaks.
        var lines = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        bool first = true;

        foreach (var line in lines)
        {
            // A break goes between lines only, never before the first or after the last.
            if (!first)
                result.Add(InlineDescriptor.CreateLineBreak());
            first = false;

            ScanPlainSegment(line, chatColor, false, false, cfg, state, result, fireKeywordSound);
        }

        return result;
    }

    /// <summary>
    /// Scans a plain text segment for emoticons, URLs, and keywords.
    /// </summary>
    private static void ScanPlainSegment(string line, string chatColor, bool bold, bool italic,
        LogCastleConfig cfg, AppState state, List<InlineDescriptor> result, bool fireKeywordSound)
    {
        if (LogParser.ContainsUrl(line))
        {
            // URL segments skip keyword and emote scanning entirely; only the text between links
            // is highlighted.
            foreach (var seg in LogParser.SplitByUrls(line))
            {
                if (seg.IsUrl)
                    AppendUrlDescriptor(seg.Text, cfg, state, result);
                else
                    AppendTextWithEmotesAndKeywords(seg.Text, chatColor, bold, italic,
                        cfg, state, result, fireKeywordSound);
            }
        }
        else
        {
            AppendTextWithEmotesAndKeywords(line, chatColor, bold, italic, cfg, state, result, fireKeywordSound);
        }
    }

    /// <summary>
    /// Classify a URL and append the correct descriptor (image, gif, media-player,
    /// SVG popup, or clickable URL).
    /// </summary>
    public static void AppendUrlDescriptor(string url, LogCastleConfig cfg, AppState state,
        List<InlineDescriptor> result)
    {
        Uri uri;
        try { uri = new Uri(url, UriKind.Absolute); }
        catch { result.Add(InlineDescriptor.CreateText(url, ThemeService.GetCardFontColor(), false, false, false, false)); return; }

        // Only the path decides the type, so a query string such as ?v=1 does not hide the
        // extension.
        var ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();

        var imageExts = new[] { ".jpg", ".jpeg", ".png", ".bmp" };
        var mediaExts = new[] { ".mp4", ".mp3", ".ogg", ".wav", ".webm", ".m4v", ".mov" };

        if (imageExts.Contains(ext))
        {
            result.Add(InlineDescriptor.CreateImage(url));
        }
        else if (ext == ".gif")
        {
            // The card fetches the GIF bytes when it shows the GIF (PrefetchGifBytesAsync).
            result.Add(InlineDescriptor.CreateGif(url));
        }
        else if (ext == ".svg")
        {
            result.Add(InlineDescriptor.CreateSvg(url));
        }
        else if (mediaExts.Contains(ext))
        {
            result.Add(InlineDescriptor.CreateMediaPlayer(url, ext));
        }
        else
        {
            result.Add(InlineDescriptor.CreateUrl(url));
        }
    }

    /// <summary>
    /// GIF prefetch that never blocks its caller, which is the UI thread. Verifies magic bytes.
    /// Gives the cached or downloaded bytes, or null when the download failed or was no GIF.
    /// </summary>
    public static async Task<byte[]?> PrefetchGifBytesAsync(string url, AppState state)
    {
        // A cached array of length zero counts as missing, so the download is retried.
        if (state.GifBytesCache.TryGetValue(url, out var existing) && existing.Length > 0) return existing;
        try
        {
            var bytes = await App.Http.GetByteArrayAsync(url);
            // Six bytes is the length of the signature checked next.
            if (bytes == null || bytes.Length < 6) return null;
            // Reject non-GIF content: check magic bytes
            if (bytes[0] != 0x47 || bytes[1] != 0x49 || bytes[2] != 0x46 ||
                bytes[3] != 0x38 || (bytes[4] != 0x37 && bytes[4] != 0x39) || bytes[5] != 0x61) return null;
            state.GifBytesCache[url] = bytes;
            return bytes;
        }
        catch { return null; }
    }

    /// <summary>
    /// Appends text with emote detection and keyword highlight in correct order.
    /// Emotes run first (with keyword fallback inside), then remaining text gets keyword scan.
    /// </summary>
    private static void AppendTextWithEmotesAndKeywords(string text, string chatColor, bool bold, bool italic,
        LogCastleConfig cfg, AppState state, List<InlineDescriptor> result, bool fireKeywordSound)
    {
        var notifyRegex = cfg.NotifyKeywords.Count > 0 ? GetCachedKeywordRegex(cfg) : null;
        if (notifyRegex is not null && notifyRegex.IsMatch(text))
        {
            // The sound fires once per text segment that has any hit, not once per match, and only
            // when the caller asks for it.
            if (fireKeywordSound && cfg.NotifySound)
                LogCastle.Views.ChatRenderer.OnKeywordMatched?.Invoke();

            var matches = notifyRegex.Matches(text);
            // An unset highlight colour falls back to a default cyan background.
            var bg = string.IsNullOrEmpty(cfg.NotifyCardColor) ? "#00BCD4" : cfg.NotifyCardColor;
            var fg = ComputeContrastFg(bg);
            int last = 0;

            foreach (Match m in matches)
            {
                // Text between hits still goes through emote detection; the keyword itself is
                // emitted as a single highlight and is never split into emotes.
                if (m.Index > last)
                    EmitTextWithEmotes(text[last..m.Index], chatColor, bold, italic, cfg, result);
                result.Add(InlineDescriptor.CreateKeywordHit(m.Value, bg, fg));
                last = m.Index + m.Length;
            }
            if (last < text.Length)
                EmitTextWithEmotes(text[last..], chatColor, bold, italic, cfg, result);
        }
        else
        {
            EmitTextWithEmotes(text, chatColor, bold, italic, cfg, result);
        }
    }

    /// <summary>
    /// Emits text with emote detection — shared by both keyword and non-keyword paths.
    /// </summary>
    private static void EmitTextWithEmotes(string text, string chatColor, bool bold, bool italic,
        LogCastleConfig cfg, List<InlineDescriptor> result)
    {
        if (string.IsNullOrEmpty(text)) return;

        if (cfg.Emoticons && App.Emoticons is not null)
        {
            foreach (var tok in App.Emoticons.TokenizeForDescriptors(text))
            {
                if (tok.IsEmote)
                    result.Add(InlineDescriptor.CreateEmote(tok.Text, chatColor));
                else if (!string.IsNullOrEmpty(tok.Text))
                    result.Add(InlineDescriptor.CreateText(tok.Text, chatColor,
                        bold, italic, cfg.RainbowEnabled, cfg.RadialEnabled));
            }
        }
        else
        {
            result.Add(InlineDescriptor.CreateText(text, chatColor, bold, italic,
                cfg.RainbowEnabled, cfg.RadialEnabled));
        }
    }

    private static string ComputeContrastFg(string bgHex)
    {
        try
        {
            var hex = bgHex.TrimStart('#');
            // Three-digit or eight-digit colours are not parsed and fall back to white text.
            if (hex.Length != 6) return "#FFFFFF";
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            // Perceived brightness from weighted RGB; e.g. #00BCD4 gives 0 + 110.4 + 24.2 = 134.6,
            // under 160, so text is white.
            double lum = 0.299 * r + 0.587 * g + 0.114 * b;
            return lum > 160 ? "#1A1A1A" : "#FFFFFF";
        }
        catch { return "#FFFFFF"; }
    }

    // Cached keyword regex — rebuilt only when keywords change
    private static Regex? _cachedRegex;
    private static int _cachedKey;

    private static Regex GetCachedKeywordRegex(LogCastleConfig cfg)
    {
        var hash = new System.HashCode();
        foreach (var k in cfg.NotifyKeywords) hash.Add(k);
        var key = hash.ToHashCode();
        // The key is a hash of the keyword list in order, so reordering the list rebuilds the
        // regex, and a hash collision would reuse a stale one.
        if (_cachedRegex != null && _cachedKey == key) return _cachedRegex;
        // (?-i) after the first \b switches off case-insensitive matching, so keywords match case
        // exactly; \b around the group limits hits to whole words. Keywords are escaped, so regex
        // symbols in them match literally.
        _cachedRegex = new Regex(@"\b(?-i)(" + string.Join("|", cfg.NotifyKeywords.Select(Regex.Escape)) + @")\b", RegexOptions.Compiled);
        _cachedKey = key;
        return _cachedRegex;
    }
}
