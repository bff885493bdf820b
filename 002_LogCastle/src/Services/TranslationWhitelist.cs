/*
 * Decides whether a chat message should be left untranslated, by its sender, its whole text or a
 * word in it. Configure replaces all three lists at once, and ShouldSkip checks them in order:
 * sender, then exact phrase, then the word pattern. Every comparison ignores case, and until
 * Configure runs nothing matches.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace LogCastle.Services;

public sealed class TranslationWhitelist
{
    private System.Text.RegularExpressions.Regex? _wordRegex;
    /// <summary>
    /// Exact phrases that match the whole trimmed message body, never a part of it.
    /// </summary>
    private System.Collections.Immutable.ImmutableHashSet<string> _phrases = System.Collections.Immutable.ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stored without a trailing colon, so "Bob:" in the list matches a sender reported as "Bob".
    /// </summary>
    private System.Collections.Immutable.ImmutableHashSet<string> _users = System.Collections.Immutable.ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);

    public void Configure(IEnumerable<string> words, IEnumerable<string> phrases, IEnumerable<string> users)
    {
        var escapedWords = words.Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => Regex.Escape(w.Trim())).ToArray();
        // With no usable words the pattern stays null and ShouldSkip skips the word check.
        if (escapedWords.Length == 0) { _wordRegex = null; }
        else
        {
            // Words are escaped, so "c++" matches literally; with no word character right before
            // or after, "hi" matches "Hi there" but not "this", and "c++" matches "c++ rocks"
            // (\b would want a word character after the "+").
            var pattern = @"(?<!\w)(" + string.Join("|", escapedWords) + @")(?!\w)";
            _wordRegex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }
        _phrases = phrases.Where(p => !string.IsNullOrWhiteSpace(p))
                         .Select(p => p.Trim())
                         .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
        _users = users.Where(u => !string.IsNullOrWhiteSpace(u))
                      .Select(u => u.Trim().TrimEnd(':'))
                      .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public bool ShouldSkip(string? body, string? username)
    {
        if (!string.IsNullOrEmpty(username))
        {
            // A sender given as "Bob:" is reduced to "Bob" before the lookup.
            var cleaned = username.TrimEnd(':').Trim();
            if (_users.Contains(cleaned)) return true;
        }
        // An empty or blank body is skipped only if the sender matched above.
        if (string.IsNullOrWhiteSpace(body)) return false;

        // "hello" in the list skips " Hello " but not "hello all"; partial matches are left to the
        // word pattern.
        if (_phrases.Contains(body.Trim())) return true;
        if (_wordRegex is not null && _wordRegex.IsMatch(body)) return true;
        return false;
    }
}
