using System.Text;
using LogCastle.Helpers;
using LogCastle.Models;
using LogCastle.Services;
using Xunit;

namespace LogCastle.Tests;

/// <summary>Log discovery, line parsing and tailing, and the translation whitelist.</summary>
public sealed class CoreTests : IDisposable
{
    private static readonly DateTime s_now = new(2025, 3, 14, 21, 5, 0);
    private readonly string _dir = Directory.CreateTempSubdirectory("core-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Touch(string relativePath)
    {
        var path = Path.Combine(_dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void PalaceChatLayoutListsServersWithTodaysLog()
    {
        var today = Touch(Path.Combine("Zeta", "2025-03-14.log"));
        var alpha = Touch(Path.Combine("alpha", "2025-03-14.log"));
        Touch(Path.Combine("Stale", "2025-03-13.log"));
        Touch("Flat 2025-03-14.txt");

        var entries = LogPathHelper.EnumerateActiveLogs(_dir, palaceAlpha: false, s_now);

        Assert.Equal([new ActiveLogEntry("alpha", alpha), new ActiveLogEntry("Zeta", today)], entries);
    }

    [Fact]
    public void PalaceAlphaLayoutListsServersWithTodaysLog()
    {
        var today = Touch("My Server 2 2025-03-14.txt");
        Touch("Stale 2025-03-13.txt");
        Touch(Path.Combine("Folder", "2025-03-14.log"));

        var entries = LogPathHelper.EnumerateActiveLogs(_dir, palaceAlpha: true, s_now);

        Assert.Equal([new ActiveLogEntry("My Server 2", today)], entries);
    }

    [Fact]
    public void MissingLogFolderListsNothing()
    {
        Assert.Empty(LogPathHelper.EnumerateActiveLogs(Path.Combine(_dir, "none"), false, s_now));
    }

    [Theory]
    [InlineData("Logs/Main/2025-03-14.log", "Logs/Main/2025-03-15.log")]
    [InlineData("Logs/My Server 2025-03-14.txt", "Logs/My Server 2025-03-15.txt")]
    [InlineData("Logs/notes.txt", null)]
    public void RolloverPathKeepsTheLayout(string path, string? expected)
    {
        Assert.Equal(expected, LogPathHelper.PathForDate(path, s_now.AddDays(1)));
    }

    [Theory]
    [InlineData("Bob: hi there", MessageType.Chat, AdminEventType.Other, "Chat", "Bob", "hi there")]
    [InlineData("Bob (whisper): psst", MessageType.Whisper, AdminEventType.Other, "Whisper", "Bob", "psst")]
    [InlineData("Message from Bob: call me", MessageType.Whisper, AdminEventType.MessageFrom, "MessageFrom", "Bob", "call me")]
    [InlineData("Guest entered the room.", MessageType.Admin, AdminEventType.EnterRoom, "EnterRoom", "Guest", null)]
    [InlineData("Guest left the room.", MessageType.Admin, AdminEventType.LeaveRoom, "LeaveRoom", "Guest", null)]
    [InlineData("Guest is passing through.", MessageType.Admin, AdminEventType.PassingThrough, "Undefined", "Guest", null)]
    [InlineData("Guest signed on.", MessageType.Admin, AdminEventType.SignOn, "Admin", "Guest", null)]
    [InlineData("Guest signed off.", MessageType.Admin, AdminEventType.SignOff, "SignOff", "Guest", null)]
    [InlineData("User Guest logged on.", MessageType.Admin, AdminEventType.UserLoggedOn, "UserLoggedOn", "Guest", null)]
    [InlineData("Guest has changed username to Test", MessageType.Admin, AdminEventType.NameChange, "NameChange", "Guest", null)]
    [InlineData("Page from Bob: help", MessageType.Admin, AdminEventType.Page, "PageFrom", "Bob", null)]
    [InlineData("Page from Tracker: found", MessageType.Admin, AdminEventType.PageTracker, "PagefromTracker", "Tracker", null)]
    [InlineData("Page from System: reboot", MessageType.Admin, AdminEventType.PageSystem, "PagefromSystem", "System", null)]
    [InlineData("Page from sys: reboot", MessageType.Admin, AdminEventType.PageSystem, "Pagefromsys", "sys", null)]
    [InlineData("Owner page from Ann: rules", MessageType.Admin, AdminEventType.Page, "OwnerPage", "Ann", null)]
    [InlineData("Requesting file: a.png", MessageType.Admin, AdminEventType.File, "Requestfile", "", null)]
    [InlineData("Received file: a.png", MessageType.Admin, AdminEventType.File, "Receivedfile", "", null)]
    [InlineData("Error accessing file: a.png", MessageType.Admin, AdminEventType.File, "ErrorFile", "", null)]
    [InlineData("File not found: a.png", MessageType.Admin, AdminEventType.FileNotFound, "NotFoundFile", "", null)]
    [InlineData("*** You are hidden.", MessageType.Admin, AdminEventType.Hidden, "Hidden", "", null)]
    [InlineData("*** You are unhidden.", MessageType.Admin, AdminEventType.NotHidden, "NotHidden", "", null)]
    [InlineData("Bob shouts: HELLO", MessageType.Admin, AdminEventType.Shouting, "Shouting", "Bob", null)]
    [InlineData("Offer to Bob: a hat", MessageType.Admin, AdminEventType.OfferTo, "OfferTo", "Bob", null)]
    [InlineData("Offer from Bob: a hat", MessageType.Admin, AdminEventType.OfferFrom, "OfferFrom", "Bob", null)]
    [InlineData("Bob played song: Tune", MessageType.Admin, AdminEventType.SongPlay, "UserPlayed", "Bob", null)]
    [InlineData("Sorry, that room is full.", MessageType.Admin, AdminEventType.Sorry, "Sorry", "", null)]
    [InlineData("No results found.", MessageType.Admin, AdminEventType.NoResults, "NoResults", "", null)]
    [InlineData("Player enabled.", MessageType.Admin, AdminEventType.PlayerEnabled, "PlayerEnabled", "", null)]
    [InlineData("Bob is erasing.", MessageType.Admin, AdminEventType.Erasing, "Erasing", "Bob", null)]
    [InlineData("Bob is painting.", MessageType.Admin, AdminEventType.Painting, "Undefined", "Bob", null)]
    [InlineData("You now have owner.", MessageType.Admin, AdminEventType.Owner, "HaveOwner", "", null)]
    [InlineData("You now have god.", MessageType.Admin, AdminEventType.God, "HaveGod", "", null)]
    [InlineData("You now have wizard.", MessageType.Admin, AdminEventType.Wizard, "HaveWizard", "", null)]
    [InlineData("Ann is now an owner.", MessageType.Admin, AdminEventType.Owner, "Admin", "Ann", null)]
    [InlineData("Ann is now a god.", MessageType.Admin, AdminEventType.God, "God", "Ann", null)]
    [InlineData("Ann is now a wizard.", MessageType.Admin, AdminEventType.Wizard, "Wizard", "Ann", null)]
    [InlineData("Privilege granted to Ann.", MessageType.Admin, AdminEventType.Privilege, "Admin", "Ann", null)]
    [InlineData("Connection closed by server.", MessageType.Admin, AdminEventType.ConnectionClosed, "Undefined", "", null)]
    [InlineData("Server: restarting soon", MessageType.Admin, AdminEventType.Server, "Undefined", "", null)]
    [InlineData("something odd happened", MessageType.Admin, AdminEventType.Other, "Undefined", "", null)]
    public void ParsesEachKindOfLine(string text, MessageType type, AdminEventType kind, string colorKey, string user, string? body)
    {
        var msg = LogParser.Parse("[9:05 PM] " + text)!;

        Assert.Equal((type, kind, colorKey, user, body ?? text), (msg.MessageType, msg.AdminEventType, msg.ColorKey, msg.UserName, msg.Body));
        Assert.Equal(("[9:05 PM]", "9:05 PM", false), (msg.Timestamp, msg.TimestampStripped, msg.IsSent));
    }

    [Fact]
    public void SentWhisperIsMarkedSent()
    {
        var msg = LogParser.Parse("[21:05:12] to Bob (whisper): see you")!;

        Assert.Equal((MessageType.Whisper, "Bob", "see you", true, "21:05:12"),
            (msg.MessageType, msg.UserName, msg.Body, msg.IsSent, msg.TimestampStripped));
    }

    [Fact]
    public void HashIsStableAndTellsMessagesApart()
    {
        var a = LogParser.Parse("[9:05 PM] Bob: hi")!.MessageHash;

        Assert.Equal(a, LogParser.Parse("[9:05 PM] Bob: hi")!.MessageHash);
        Assert.NotEqual(a, LogParser.Parse("[9:05 PM] Bob: hi!")!.MessageHash);
        Assert.NotEqual(a, LogParser.Parse("[9:06 PM] Bob: hi")!.MessageHash);
    }

    [Theory]
    [InlineData("")]
    [InlineData("Bob: hi")]
    [InlineData("--- Log opened ---")]
    public void LineWithoutTimestampIsNoMessage(string line)
    {
        Assert.Null(LogParser.Parse(line));
        Assert.False(LogParser.StartsMessage(line));
    }

    [Fact]
    public void ContinuationLinesStayInTheBody()
    {
        Assert.Equal("one\ntwo", LogParser.Parse("[9:05 PM] Bob: one\ntwo")!.Body);
    }

    [Fact]
    public void SplitsTextAroundLinks()
    {
        var segments = LogParser.SplitByUrls("see https://example.com/a?b=1. and http://example.org").ToList();

        Assert.True(LogParser.ContainsUrl("x https://example.com y"));
        Assert.False(LogParser.ContainsUrl("no link here"));
        Assert.Equal(
            [new(false, "see "), new(true, "https://example.com/a?b=1"), new(false, ". and "), new(true, "http://example.org")],
            segments);
    }

    [Fact]
    public async Task TailGivesHistoryThenAppendedLines()
    {
        var path = Path.Combine(_dir, "2025-03-14.log");
        File.WriteAllText(path, "[9:00 PM] A: one\r\n[9:01 PM] A: two\r\n[9:02 PM] A: three\r\n");
        using var tail = new LogTailService(path);
        tail.Start(historyLines: 2);

        Assert.Equal(["[9:01 PM] A: two", "[9:02 PM] A: three"], await TakeAsync(tail, 2));

        using (var writer = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            writer.Write(Encoding.UTF8.GetBytes("[9:03 PM] A: four\r\n[9:04 PM] A: fi"));
        Assert.Equal(["[9:03 PM] A: four"], await TakeAsync(tail, 1));

        File.AppendAllText(path, "ve\r\n");
        Assert.Equal(["[9:04 PM] A: five"], await TakeAsync(tail, 1));
    }

    private static async Task<List<string>> TakeAsync(LogTailService tail, int count)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var lines = new List<string>();
        while (lines.Count < count)
        {
            lines.AddRange(tail.DrainLines(count - lines.Count));
            if (lines.Count < count) await Task.Delay(50, cts.Token);
        }
        return lines;
    }

    [Theory]
    [InlineData("hi there", "Bob", true)]      // "hi" is a listed word
    [InlineData("this is fine", "Bob", false)] // "hi" inside "this" is no whole word
    [InlineData("  GOOD NIGHT ", "Bob", true)] // a phrase matches the whole trimmed body, any case
    [InlineData("good night all", "Bob", false)]
    [InlineData("", "carol:", true)]           // a listed user, with the log's trailing colon
    [InlineData("o.k then", "Bob", true)]      // words are matched literally
    [InlineData("oxk then", "Bob", false)]
    [InlineData("I love c++", "Bob", true)]    // a word that ends in punctuation matches too
    public void WhitelistSkipsListedWordsPhrasesAndUsers(string body, string user, bool skip)
    {
        var list = new TranslationWhitelist();
        list.Configure(["hi", "o.k", "c++", " "], ["good night"], ["Carol"]);

        Assert.Equal(skip, list.ShouldSkip(body, user));
    }
}
