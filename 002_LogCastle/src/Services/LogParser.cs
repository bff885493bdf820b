using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LogCastle.Models;

namespace LogCastle.Services;

/// <summary>A piece of text that is either a link or plain text.</summary>
public readonly record struct UrlSegment(bool IsUrl, string Text);

/// <summary>
/// Reads the chat client's log lines. Each message starts with a timestamp in brackets,
/// "[9:05 PM] " (seconds and 24-hour times are read too), followed by one of the forms in
/// <see cref="s_rules"/>; a line without a timestamp is not a message. Uses no WPF type, so the
/// tests link it.
/// </summary>
public static class LogParser
{
    private const RegexOptions Options = RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.Compiled;

    private static readonly Regex s_timestamp = new(@"^\[(?<time>\d{1,2}:\d{2}(?::\d{2})?(?: ?[AP]M)?)\] (?<rest>.*)$", Options);

    // Trailing punctuation is left out of a link, so "see https://a.b/c." links "https://a.b/c".
    private static readonly Regex s_url = new(@"https?://\S+?(?=[.,;:!?)\]]*(?:\s|$))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private sealed record Rule(string Pattern, MessageType Type, AdminEventType Event, string ColorKey, bool IsSent = false)
    {
        // <name> is a user name, which never holds a colon; <text> is free text.
        public Regex Regex { get; } = new("^" + Pattern.Replace("<N>", @"(?<name>[^:\n]+?)").Replace("<T>", "(?<text>.*)") + "$", Options);
    }

    /// <summary>
    /// The forms of the text after the timestamp, first match wins. The specific forms come before
    /// the plain "Name: text" chat form, which would otherwise take "Page from Bob: hi" too.
    /// </summary>
    private static readonly Rule[] s_rules =
    [
        new(@"to <N> \(whisper\): <T>", MessageType.Whisper, AdminEventType.Other, "Whisper", IsSent: true),
        new(@"<N> \(whisper\): <T>", MessageType.Whisper, AdminEventType.Other, "Whisper"),
        new(@"Message from <N>: <T>", MessageType.Whisper, AdminEventType.MessageFrom, "MessageFrom"),
        new(@"Page from (?<name>Tracker): <T>", MessageType.Admin, AdminEventType.PageTracker, "PagefromTracker"),
        new(@"Page from (?<name>System): <T>", MessageType.Admin, AdminEventType.PageSystem, "PagefromSystem"),
        new(@"Page from (?<name>sys): <T>", MessageType.Admin, AdminEventType.PageSystem, "Pagefromsys"),
        new(@"Owner page from <N>: <T>", MessageType.Admin, AdminEventType.Page, "OwnerPage"),
        new(@"Page from <N>: <T>", MessageType.Admin, AdminEventType.Page, "PageFrom"),
        new(@"Requesting file: <T>", MessageType.Admin, AdminEventType.File, "Requestfile"),
        new(@"Received file: <T>", MessageType.Admin, AdminEventType.File, "Receivedfile"),
        new(@"Error accessing file: <T>", MessageType.Admin, AdminEventType.File, "ErrorFile"),
        new(@"File not found: <T>", MessageType.Admin, AdminEventType.FileNotFound, "NotFoundFile"),
        new(@"Offer to <N>: <T>", MessageType.Admin, AdminEventType.OfferTo, "OfferTo"),
        new(@"Offer from <N>: <T>", MessageType.Admin, AdminEventType.OfferFrom, "OfferFrom"),
        new(@"\*\*\* You are hidden\.", MessageType.Admin, AdminEventType.Hidden, "Hidden"),
        new(@"\*\*\* You are unhidden\.", MessageType.Admin, AdminEventType.NotHidden, "NotHidden"),
        new(@"You now have owner\.", MessageType.Admin, AdminEventType.Owner, "HaveOwner"),
        new(@"You now have god\.", MessageType.Admin, AdminEventType.God, "HaveGod"),
        new(@"You now have wizard\.", MessageType.Admin, AdminEventType.Wizard, "HaveWizard"),
        new(@"<N> is now an owner\.", MessageType.Admin, AdminEventType.Owner, "Admin"),
        new(@"<N> is now a god\.", MessageType.Admin, AdminEventType.God, "God"),
        new(@"<N> is now a wizard\.", MessageType.Admin, AdminEventType.Wizard, "Wizard"),
        new(@"Privilege granted to <N>\.", MessageType.Admin, AdminEventType.Privilege, "Admin"),
        new(@"User <N> logged on\.", MessageType.Admin, AdminEventType.UserLoggedOn, "UserLoggedOn"),
        new(@"Player enabled\.<T>", MessageType.Admin, AdminEventType.PlayerEnabled, "PlayerEnabled"),
        new(@"Sorry, <T>", MessageType.Admin, AdminEventType.Sorry, "Sorry"),
        new(@"No results<T>", MessageType.Admin, AdminEventType.NoResults, "NoResults"),
        new(@"Connection closed<T>", MessageType.Admin, AdminEventType.ConnectionClosed, "Undefined"),
        new(@"Server: <T>", MessageType.Admin, AdminEventType.Server, "Undefined"),
        new(@"<N> signed on\.", MessageType.Admin, AdminEventType.SignOn, "Admin"),
        new(@"<N> signed off\.", MessageType.Admin, AdminEventType.SignOff, "SignOff"),
        new(@"<N> entered the room\.", MessageType.Admin, AdminEventType.EnterRoom, "EnterRoom"),
        new(@"<N> left the room\.", MessageType.Admin, AdminEventType.LeaveRoom, "LeaveRoom"),
        new(@"<N> is passing through\.", MessageType.Admin, AdminEventType.PassingThrough, "Undefined"),
        new(@"<N> has changed username to <T>", MessageType.Admin, AdminEventType.NameChange, "NameChange"),
        new(@"<N> shouts: <T>", MessageType.Admin, AdminEventType.Shouting, "Shouting"),
        new(@"<N> played song: <T>", MessageType.Admin, AdminEventType.SongPlay, "UserPlayed"),
        new(@"<N> is erasing\.", MessageType.Admin, AdminEventType.Erasing, "Erasing"),
        new(@"<N> is painting\.", MessageType.Admin, AdminEventType.Painting, "Undefined"),
        new(@"<N>: <T>", MessageType.Chat, AdminEventType.Other, "Chat"),
    ];

    /// <summary>
    /// The message of one log line (with any continuation lines joined by "\n"), or null when
    /// the line has no timestamp. A timestamped line of no known form is an Admin line of kind
    /// Other.
    /// </summary>
    public static ParsedMessage? Parse(string line)
    {
        var ts = s_timestamp.Match(line);
        if (!ts.Success) return null;

        string time = ts.Groups["time"].Value;
        string rest = ts.Groups["rest"].Value;
        var msg = new ParsedMessage
        {
            MessageType = MessageType.Admin,
            AdminEventType = AdminEventType.Other,
            ColorKey = "Undefined",
            Body = rest,
            Timestamp = "[" + time + "]",
            TimestampStripped = time,
            RawLine = line,
        };
        foreach (var rule in s_rules)
        {
            var m = rule.Regex.Match(rest);
            if (!m.Success) continue;
            msg.MessageType = rule.Type;
            msg.AdminEventType = rule.Event;
            msg.ColorKey = rule.ColorKey;
            msg.IsSent = rule.IsSent;
            msg.UserName = m.Groups["name"].Value;
            // Chat and whispers keep only what was said; events keep their whole sentence.
            if (rule.Type != MessageType.Admin) msg.Body = m.Groups["text"].Value;
            break;
        }
        msg.MessageHash = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(msg.Timestamp + "\n" + msg.UserName + "\n" + msg.Body)));
        return msg;
    }

    /// <summary>True when the line begins a message; other lines continue the one above.</summary>
    public static bool StartsMessage(string line) => s_timestamp.IsMatch(line);

    public static bool ContainsUrl(string line) => s_url.IsMatch(line);

    /// <summary>The text cut into links and the plain text between them, in order.</summary>
    public static IEnumerable<UrlSegment> SplitByUrls(string line)
    {
        var segments = new List<UrlSegment>();
        int last = 0;
        foreach (Match m in s_url.Matches(line))
        {
            if (m.Index > last) segments.Add(new UrlSegment(false, line[last..m.Index]));
            segments.Add(new UrlSegment(true, m.Value));
            last = m.Index + m.Length;
        }
        if (last < line.Length) segments.Add(new UrlSegment(false, line[last..]));
        return segments;
    }
}
