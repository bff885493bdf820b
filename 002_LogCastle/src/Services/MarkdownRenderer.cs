using System.Text.RegularExpressions;
using LogCastle.Models;

namespace LogCastle.Services;

/// <summary>
/// The markdown path for chat bodies. InlineDescriptorBuilder hands a body here (it returns null)
/// when markdown is on and the body has markdown markers; Render turns it into the same inline
/// descriptors, with bold and italic text and links.
/// </summary>
public static class MarkdownRenderer
{
    // Italic needs a non-space right inside both stars, so "5 * 3 * 2" is not italic.
    private static readonly Regex s_inline = new(
        @"\*\*(?<bold>.+?)\*\*|\*(?<italic>[^*\s](?:[^*]*[^*\s])?)\*|`(?<code>[^`]+)`|\[(?<label>[^\]]+)\]\((?<url>https?://[^)\s]+)\)",
        RegexOptions.Compiled);

    private static readonly Regex s_heading = new(@"^#{1,6}\s+", RegexOptions.Compiled);

    public static bool DetectMarkdown(string body)
    {
        if (string.IsNullOrEmpty(body)) return false;
        if (s_inline.IsMatch(body)) return true;
        foreach (var line in body.Split('\n'))
            if (s_heading.IsMatch(line)) return true;
        return false;
    }

    /// <summary>
    /// A heading line becomes one bold line; inside a line, **bold**, *italic*, `code` (shown
    /// without its backticks) and [label](url) (shown as the link) are recognised.
    /// </summary>
    public static List<InlineDescriptor> Render(string body, string colorHex, bool rainbow, bool radial)
    {
        var result = new List<InlineDescriptor>();
        var lines = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) result.Add(InlineDescriptor.CreateLineBreak());
            var line = lines[i];
            var heading = s_heading.Match(line);
            if (heading.Success)
            {
                result.Add(InlineDescriptor.CreateText(line[heading.Length..], colorHex, true, false, rainbow, radial));
                continue;
            }

            int last = 0;
            foreach (Match m in s_inline.Matches(line))
            {
                if (m.Index > last)
                    result.Add(InlineDescriptor.CreateText(line[last..m.Index], colorHex, false, false, rainbow, radial));
                if (m.Groups["url"].Success)
                    result.Add(InlineDescriptor.CreateUrl(m.Groups["url"].Value));
                else if (m.Groups["bold"].Success)
                    result.Add(InlineDescriptor.CreateText(m.Groups["bold"].Value, colorHex, true, false, rainbow, radial));
                else if (m.Groups["italic"].Success)
                    result.Add(InlineDescriptor.CreateText(m.Groups["italic"].Value, colorHex, false, true, rainbow, radial));
                else
                    result.Add(InlineDescriptor.CreateText(m.Groups["code"].Value, colorHex, false, false, rainbow, radial));
                last = m.Index + m.Length;
            }
            if (last < line.Length)
                result.Add(InlineDescriptor.CreateText(line[last..], colorHex, false, false, rainbow, radial));
        }
        return result;
    }
}
