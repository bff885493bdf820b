namespace LogCastle.Services;

/// <summary>One user's reaction to a message, as the sync server reports it.</summary>
public sealed record RemoteReactionEntry(string Emoji, string PalaceName, long UnixSeconds);

/// <summary>
/// A reply seen from the reply's side: ChildHash is the reply message, ParentHash the message it
/// answers, PalaceName the name of the user who wrote the reply (matched against the reply card's
/// user name) and CreatedAt the Unix time of the reply.
/// </summary>
public sealed record RemoteReplyEntry(string ChildHash, string ParentHash, string PalaceName, long CreatedAt);

/// <summary>A reply seen from the parent's side: PalaceName is the name of the user who replied.</summary>
public sealed record RepliesToParentEntry(string ChildHash, string PalaceName, long CreatedAt);
