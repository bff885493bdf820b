// Stands in for the product's sync/identity server. It keeps what that server keeps: the
// accounts, the palace name each account has paired on each chat server, the profile colour of
// each account, the reactions on messages and the replies between messages. LogCastle creates one
// instance itself and gives it a data file, so all of it lasts from one run to the next.
using System.Text.Json;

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
    private readonly string? _dataFile;

    private sealed record SavedData(List<Pairing> Pairings, Dictionary<long, string> Colors,
        List<Reaction> Reactions, List<Reply> Replies);

    /// <summary>
    /// With a data file, the server reads it here when it exists and writes it after each change;
    /// without one, it keeps its data in memory only.
    /// </summary>
    public SyncServer(string? dataFile = null)
    {
        _dataFile = dataFile;
        if (dataFile is null || !File.Exists(dataFile)) return;
        var saved = JsonSerializer.Deserialize<SavedData>(File.ReadAllText(dataFile))!;
        foreach (var pairing in saved.Pairings)
            _pairings[pairing.ServerName + "|" + pairing.PalaceName] = pairing;
        foreach (var (account, color) in saved.Colors)
            _colors[account] = color;
        _reactions.AddRange(saved.Reactions);
        _replies.AddRange(saved.Replies);
    }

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
            Save();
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
            Save();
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
            if (removed == 0) _reactions.Add(new Reaction(messageHash, serverName, emoji, palaceName, Now()));
            Save();
            return new ReactOutcome(true, removed == 0);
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
            Save();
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

    // Called under the lock, after each change.
    private void Save()
    {
        if (_dataFile is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_dataFile)!);
        File.WriteAllText(_dataFile, JsonSerializer.Serialize(
            new SavedData(_pairings.Values.ToList(), _colors, _reactions, _replies)));
    }

    private string ColorOf(long accountId) => _colors.TryGetValue(accountId, out var c) ? c : "";

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
