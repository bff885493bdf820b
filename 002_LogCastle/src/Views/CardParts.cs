/*
 * Two sealed bundles that hand back the controls of a built chat or whisper card, so callers can
 * reach its name, time, avatar and body elements after creation. Required members must be set in
 * the object initializer; the chat bundle's header and content panels, avatar grid and avatar
 * border are optional and stay null when not set, even though their types are non-nullable.
 */
using System.Text.Json;
using LogCastle.Services;

namespace LogCastle.Views;

/// <summary>Bundle returned by <see cref="ChatRenderer.CreateChatCardControl"/>.</summary>
public sealed class ChatCardParts
{
    public required System.Windows.Controls.UserControl Control { get; init; }
    public required System.Windows.Controls.TextBlock AvatarChar { get; init; }
    public required System.Windows.Controls.TextBlock HoverTime { get; init; }
    public required System.Windows.Controls.TextBlock ChatNameBlock { get; init; }
    public required System.Windows.Controls.TextBlock ChatTimeBlock { get; init; }
    public required System.Windows.Controls.RichTextBox MsgBody { get; init; }
    /// <summary>
    /// The Paragraph inside MsgBody, held next to it so callers can reach the message inlines
    /// directly.
    /// </summary>
    public required System.Windows.Documents.Paragraph MsgBodyPara { get; init; }
    public System.Windows.Controls.StackPanel HeaderPanel { get; init; } = null!;
    public System.Windows.Controls.StackPanel ContentPanel { get; init; } = null!;
    public System.Windows.Controls.Grid AvatarGrid { get; init; } = null!;
    public System.Windows.Controls.Border AvatarBorder { get; init; } = null!;
}

/// <summary>Bundle returned by <see cref="ChatRenderer.CreateWhisperCard"/>.</summary>
public sealed class WhisperCardParts
{
    public required System.Windows.Controls.UserControl Control { get; init; }
    public required System.Windows.Controls.TextBlock NameBlock { get; init; }
    public required System.Windows.Controls.TextBlock TimeBlock { get; init; }
    public required System.Windows.Controls.TextBlock HoverTime { get; init; }
    public required System.Windows.Controls.RichTextBox Body { get; init; }
    public required System.Windows.Documents.Paragraph BodyPara { get; init; }
}
