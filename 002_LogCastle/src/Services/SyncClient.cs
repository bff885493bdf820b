using System.Collections.Concurrent;
using SyncServerStandIn;

namespace LogCastle.Services;

public sealed record PairResult(bool Ok, string Code);

public sealed record ReactResult(bool Ok, bool Added);

/// <summary>
/// The program's client of the sync server. Each call ends by copying the server's reactions,
/// replies and verified pairings into the dictionaries that the reaction rows, reply quotes,
/// reply badges and verified names read. This part holds no WPF type, so the tests link it; the
/// constructor that takes the app state is in SyncClient.State.cs.
/// </summary>
public sealed partial class SyncClient
{
    private readonly SyncServer _server;
    private readonly Func<long> _accountId;
    private readonly Func<string?> _username;
    private readonly ConcurrentDictionary<string, List<RemoteReactionEntry>> _reactionsByMessage;
    private readonly ConcurrentDictionary<string, List<RemoteReplyEntry>> _repliesByChildHash;
    private readonly ConcurrentDictionary<string, List<RepliesToParentEntry>> _repliesByParentHash;
    private readonly ConcurrentDictionary<string, string?> _verifiedPairings;
    private readonly ConcurrentDictionary<string, string> _myActivePairings;

    internal SyncClient(SyncServer server, Func<long> accountId, Func<string?> username,
        ConcurrentDictionary<string, List<RemoteReactionEntry>> reactionsByMessage,
        ConcurrentDictionary<string, List<RemoteReplyEntry>> repliesByChildHash,
        ConcurrentDictionary<string, List<RepliesToParentEntry>> repliesByParentHash,
        ConcurrentDictionary<string, string?> verifiedPairings,
        ConcurrentDictionary<string, string> myActivePairings)
    {
        _server = server;
        _accountId = accountId;
        _username = username;
        _reactionsByMessage = reactionsByMessage;
        _repliesByChildHash = repliesByChildHash;
        _repliesByParentHash = repliesByParentHash;
        _verifiedPairings = verifiedPairings;
        _myActivePairings = myActivePairings;
    }

    public Task<long> CreateAccountAsync() => Task.FromResult(_server.CreateAccount());

    public Task<PairResult> PairAsync(string serverName, string palaceName)
    {
        var outcome = _server.Pair(_accountId(), serverName, palaceName);
        if (outcome.Ok) _myActivePairings[serverName] = palaceName;
        Pull();
        return Task.FromResult(new PairResult(outcome.Ok, outcome.Code));
    }

    /// <summary>
    /// Toggles the user's reaction under the name the reaction rows compare with, so the user's
    /// own pill is the one highlighted.
    /// </summary>
    public Task<ReactResult> ReactAsync(string messageHash, string serverName, string emoji)
    {
        var outcome = _server.ToggleReaction(_accountId(), messageHash, serverName, emoji, _username() ?? "");
        Pull();
        return Task.FromResult(new ReactResult(outcome.Ok, outcome.Added));
    }

    /// <summary>
    /// Links the user's line childHash to the earlier message parentHash; the server stores it only
    /// when the account has paired a name on that server.
    /// </summary>
    public Task<bool> ReplyAsync(string serverName, string childHash, string parentHash)
    {
        var ok = _server.AddReply(_accountId(), serverName, childHash, parentHash);
        Pull();
        return Task.FromResult(ok);
    }

    public Task SetProfileColorAsync(string colorHex)
    {
        _server.SetProfileColor(_accountId(), colorHex);
        Pull();
        return Task.CompletedTask;
    }

    private void Pull()
    {
        Mirror(_reactionsByMessage, _server.GetReactions().ToLookup(r => r.MessageHash,
            r => new RemoteReactionEntry(r.Emoji, r.PalaceName, r.CreatedAt)));

        var replies = _server.GetReplies();
        Mirror(_repliesByChildHash, replies.ToLookup(r => r.ChildHash,
            r => new RemoteReplyEntry(r.ChildHash, r.ParentHash, r.PalaceName, r.CreatedAt)));
        Mirror(_repliesByParentHash, replies.ToLookup(r => r.ParentHash,
            r => new RepliesToParentEntry(r.ChildHash, r.PalaceName, r.CreatedAt)));

        // Keyed "server|palace", the key VerifiedNameHost builds for a name on a server.
        var pairings = _server.GetPairings().ToDictionary(p => p.ServerName + "|" + p.PalaceName, p => p.ColorHex);
        foreach (var key in _verifiedPairings.Keys)
            if (!pairings.ContainsKey(key)) _verifiedPairings.TryRemove(key, out _);
        foreach (var (key, color) in pairings)
            _verifiedPairings[key] = color;
    }

    /// <summary>
    /// Refills each list in place under its own lock, the lock the readers take, so a reader never
    /// sees a list half-written; a key the server no longer has is left with an empty list.
    /// </summary>
    private static void Mirror<T>(ConcurrentDictionary<string, List<T>> target, ILookup<string, T> source)
    {
        foreach (var key in target.Keys)
            if (!source.Contains(key)) Fill(target, key, []);
        foreach (var group in source)
            Fill(target, group.Key, group);
    }

    private static void Fill<T>(ConcurrentDictionary<string, List<T>> target, string key, IEnumerable<T> items)
    {
        var list = target.GetOrAdd(key, _ => new List<T>());
        lock (list)
        {
            list.Clear();
            list.AddRange(items);
        }
    }
}
