namespace LogCastle.Models;

/// <summary>
/// One message of a chat log, as <see cref="LogCastle.Services.LogParser"/> reads it.
/// <para>
/// Chat and whisper lines (MessageType Chat or Whisper) carry the speaker in UserName and the
/// spoken text in Body. Every other line is MessageType Admin: AdminEventType names its kind,
/// UserName the user it is about (empty when there is none) and Body the whole sentence after the
/// timestamp, e.g. "Guest entered the room.". A "Message from" line is a Whisper with
/// AdminEventType MessageFrom; other chat and whisper lines have AdminEventType Other.
/// </para>
/// </summary>
public class ParsedMessage
{
    public MessageType MessageType { get; set; }
    public AdminEventType AdminEventType { get; set; } = AdminEventType.Other;
    public string UserName { get; set; } = "";

    /// <summary>May span several lines: a line without a timestamp continues the message above.</summary>
    public string Body { get; set; } = "";

    /// <summary>As in the log, e.g. "[9:05 PM]".</summary>
    public string Timestamp { get; set; } = "";

    /// <summary>Without the brackets, e.g. "9:05 PM".</summary>
    public string TimestampStripped { get; set; } = "";

    /// <summary>Hex SHA-256 of timestamp, user name and body; the same line always gets the same hash.</summary>
    public string MessageHash { get; set; } = "";

    /// <summary>True for a whisper this user sent.</summary>
    public bool IsSent { get; set; }

    /// <summary>The ColorConfigure colour key of this kind of line (Chat, Whisper, EnterRoom, …, Undefined).</summary>
    public string ColorKey { get; set; } = "";

    public string RawLine { get; set; } = "";
}
