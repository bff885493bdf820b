using System.Collections.Concurrent;
using LogCastle.Services;
using SyncServerStandIn;
using Xunit;

namespace LogCastle.Tests;

/// <summary>
/// The sync stand-in through the program's SyncClient, and translation's skip list through
/// TranslationService, with the settings in a temporary folder.
/// </summary>
[Collection("AppData")]
public sealed class IntegrationTests : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Directory.CreateTempSubdirectory("integ-").FullName;

    public IntegrationTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_dataHome, recursive: true);
    }

    private sealed class Client
    {
        public ConcurrentDictionary<string, List<RemoteReactionEntry>> Reactions { get; } = new();
        public ConcurrentDictionary<string, List<RemoteReplyEntry>> RepliesByChild { get; } = new();
        public ConcurrentDictionary<string, List<RepliesToParentEntry>> RepliesByParent { get; } = new();
        public ConcurrentDictionary<string, string?> Verified { get; } = new();
        public ConcurrentDictionary<string, string> MyPairings { get; } = new();
        public SyncClient Sync { get; }

        public Client(SyncServer server, string name)
        {
            long account = server.CreateAccount();
            Sync = new SyncClient(server, () => account, () => name, Reactions, RepliesByChild, RepliesByParent, Verified, MyPairings);
        }
    }

    [Fact]
    public async Task FirstAccountKeepsAPalaceNameAndASecondGetsClaimed()
    {
        var server = new SyncServer();
        var first = new Client(server, "Bob");
        var second = new Client(server, "Bob");

        var won = await first.Sync.PairAsync("Welcome", "Bob");
        var lost = await second.Sync.PairAsync("Welcome", "bob");
        var elsewhere = await second.Sync.PairAsync("Other", "Bob");

        Assert.Equal((true, false, "claimed", true), (won.Ok, lost.Ok, lost.Code, elsewhere.Ok));
        Assert.Equal("Bob", first.MyPairings["Welcome"]);
        Assert.False(second.MyPairings.ContainsKey("Welcome"));
        Assert.True(second.Verified.ContainsKey("Welcome|Bob"));
    }

    [Fact]
    public async Task ReactingTwiceAddsThenRemovesTheReaction()
    {
        var client = new Client(new SyncServer(), "Ann");

        var added = await client.Sync.ReactAsync("hash1", "Welcome", "smile");
        var entry = Assert.Single(client.Reactions["hash1"]);
        var removed = await client.Sync.ReactAsync("hash1", "Welcome", "smile");

        Assert.Equal((true, true), (added.Ok, added.Added));
        Assert.Equal(("smile", "Ann"), (entry.Emoji, entry.PalaceName));
        Assert.Equal((true, false), (removed.Ok, removed.Added));
        Assert.Empty(client.Reactions["hash1"]);
    }

    [Fact]
    public async Task AReplyIsStoredOnlyForAnAccountPairedOnThatServer()
    {
        var server = new SyncServer();
        var paired = new Client(server, "Bob");
        var unpaired = new Client(server, "Ann");
        await paired.Sync.PairAsync("Welcome", "Bob");

        var stored = await paired.Sync.ReplyAsync("Welcome", "child1", "parent");
        var refused = await unpaired.Sync.ReplyAsync("Welcome", "child2", "parent");

        Assert.Equal((true, false), (stored, refused));
        var reply = Assert.Single(paired.RepliesByChild["child1"]);
        Assert.Equal(("parent", "Bob"), (reply.ParentHash, reply.PalaceName));
        Assert.Equal("child1", Assert.Single(paired.RepliesByParent["parent"]).ChildHash);
        Assert.False(unpaired.RepliesByChild.ContainsKey("child2"));
    }

    [Fact]
    public async Task SkipListKeepsMessagesUntranslated()
    {
        var settings = new SettingsService();
        settings.Config.TranslationEnabled = true;
        settings.Config.TranslationSkipUsers.Add("Carlos");
        settings.Config.TranslationSkipWords.Add("gato");
        var translation = new TranslationService(settings);

        Assert.Null(await translation.TranslateIncomingTextAsync("hola amigo", "Carlos:"));
        Assert.Null(await translation.TranslateIncomingTextAsync("mi gato", "Ana"));
        Assert.Equal("hello friend", await translation.TranslateIncomingTextAsync("hola amigo", "Ana"));
    }
}
