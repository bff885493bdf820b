using LogCastle.Services;
using Xunit;

namespace LogCastle.Tests;

/// <summary>The log search's file part: what it finds, in which order, and in a log being written.</summary>
public sealed class WindowSearchTests
{
    [Fact]
    public void SearchFile_FindsLinesCaseInsensitivelyNewestFirst()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(path, new[] { "[9:00 PM] Ann: Hello", "[9:01 PM] Bob: bye", "[9:02 PM] Cy: HELLO again" });
            var hits = LogSearchService.SearchFile(path, "hello");
            Assert.Equal(new[] { 3, 1 }, hits.Select(h => h.LineNumber));
            Assert.Equal("[9:02 PM] Cy: HELLO again", hits[0].Line);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SearchFile_ReadsALogThatIsOpenForWritingAndKeepsTheNewestHits()
    {
        var path = Path.GetTempFileName();
        try
        {
            // The chat client holds its log open while it writes.
            using var writer = new StreamWriter(new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
            for (int i = 1; i <= LogSearchService.MaxHits + 5; i++) writer.WriteLine($"line {i} match");
            writer.Flush();
            var hits = LogSearchService.SearchFile(path, "MATCH");
            Assert.Equal(LogSearchService.MaxHits, hits.Count);
            Assert.Equal(LogSearchService.MaxHits + 5, hits[0].LineNumber);
            Assert.Equal(6, hits[^1].LineNumber);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SearchFile_MissingFileGivesNoHits() =>
        Assert.Empty(LogSearchService.SearchFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), "x"));
}
