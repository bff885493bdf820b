// Stands in for the product's sync/identity server. It keeps in memory what that server keeps:
// the accounts, the palace name each account has paired on each chat server, the profile colour
// of each account, the reactions on messages and the replies between messages. LogCastle creates
// one instance itself, so everything lasts as long as the program runs.
namespace SyncServerStandIn;

public sealed record PairOutcome(bool Ok, string Code);

public sealed record ReactOutcome(bool Ok, bool Added);

public sealed record Reaction(string MessageHash, string ServerName, string Emoji, string PalaceName, long CreatedAt);

public sealed record Reply(string ChildHash, string ParentHash, long AccountId, string ServerName,
    string PalaceName, long CreatedAt);

/// <summary>
/// A palace name bound to an account on one server. The binding is verified because the client
/// pairs only the name it reads from the logged-in chat client.
/// </summary>
public sealed record Pairing(string ServerName, string PalaceName, long AccountId, string ColorHex);

public sealed class SyncServer
{
    private readonly object _gate = new();
    // Keyed by "server|palace" ignoring case, so "Bob" and "bob" on one server are the same name.
    private readonly Dictionary<string, Pairing> _pairings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, string> _colors = new();
    private readonly List<Reaction> _reactions = new();
    private readonly List<Reply> _replies = new();

    /// <summary>
    /// Issues a new account id. Ids are random, so an id saved before a restart never meets a new
    /// account with the same id.
    /// </summary>
    public long CreateAccount() => Random.Shared.NextInt64(1, long.MaxValue);

    /// <summary>
    /// Binds a palace name on a server to an account. The first account to claim a name keeps
    /// it; a second account gets Code "claimed". An account holds one name per server, so pairing
    /// a new name releases its old one.
    /// </summary>
    public PairOutcome Pair(long accountId, string serverName, string palaceName)
    {
        if (accountId <= 0) return new PairOutcome(false, "no_account");
        if (string.IsNullOrWhiteSpace(serverName) || string.IsNullOrWhiteSpace(palaceName))
            return new PairOutcome(false, "bad_request");
        lock (_gate)
        {
            var key = serverName + "|" + palaceName;
            if (_pairings.TryGetValue(key, out var owner) && owner.AccountId != accountId)
                return new PairOutcome(false, "claimed");

            foreach (var old in _pairings.Where(p => p.Value.AccountId == accountId
                && string.Equals(p.Value.ServerName, serverName, StringComparison.OrdinalIgnoreCase)).ToList())
                _pairings.Remove(old.Key);
            _pairings[key] = new Pairing(serverName, palaceName, accountId, ColorOf(accountId));
            return new PairOutcome(true, "ok");
        }
    }

    public void SetProfileColor(long accountId, string colorHex)
    {
        if (accountId <= 0) return;
        lock (_gate)
        {
            _colors[accountId] = colorHex;
            foreach (var key in _pairings.Keys.ToList())
            {
                if (_pairings[key].AccountId == accountId)
                    _pairings[key] = _pairings[key] with { ColorHex = colorHex };
            }
        }
    }

    /// <summary>
    /// Toggles one reaction, identified by message hash, emoji and palace name: the first call
    /// adds it (Added true), the next removes it (Added false).
    /// </summary>
    public ReactOutcome ToggleReaction(long accountId, string messageHash, string serverName, string emoji, string palaceName)
    {
        if (accountId <= 0 || string.IsNullOrEmpty(messageHash) || string.IsNullOrEmpty(emoji))
            return new ReactOutcome(false, false);
        lock (_gate)
        {
            int removed = _reactions.RemoveAll(r => r.MessageHash == messageHash && r.Emoji == emoji
                && r.PalaceName == palaceName);
            if (removed > 0) return new ReactOutcome(true, false);
            _reactions.Add(new Reaction(messageHash, serverName, emoji, palaceName, Now()));
            return new ReactOutcome(true, true);
        }
    }

    /// <summary>
    /// Stores a reply under the palace name the account has paired on that server; an account
    /// without a pairing there cannot reply.
    /// </summary>
    public bool AddReply(long accountId, string serverName, string childHash, string parentHash)
    {
        lock (_gate)
        {
            var pairing = _pairings.Values.FirstOrDefault(p => p.AccountId == accountId
                && string.Equals(p.ServerName, serverName, StringComparison.OrdinalIgnoreCase));
            if (pairing is null || string.IsNullOrEmpty(childHash) || string.IsNullOrEmpty(parentHash)) return false;
            _replies.Add(new Reply(childHash, parentHash, accountId, serverName, pairing.PalaceName, Now()));
            return true;
        }
    }

    public IReadOnlyList<Reaction> GetReactions()
    {
        lock (_gate) return _reactions.ToList();
    }

    public IReadOnlyList<Reply> GetReplies()
    {
        lock (_gate) return _replies.ToList();
    }

    public IReadOnlyList<Pairing> GetPairings()
    {
        lock (_gate) return _pairings.Values.ToList();
    }

    private string ColorOf(long accountId) => _colors.TryGetValue(accountId, out var c) ? c : "";

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
