using System.IO;
using System.Text;

namespace LogCastle.Services;

/// <summary>One log line that matched a search, with its 1-based line number in the file.</summary>
public sealed record LogSearchHit(int LineNumber, string Line);

// The file half of the log search; it uses no WPF type, so the tests link it.
public sealed partial class LogSearchService
{
    // Newest hits first; older ones past this many are dropped, since a list of thousands of
    // lines helps nobody find one.
    public const int MaxHits = 200;

    public static List<LogSearchHit> SearchFile(string path, string query)
    {
        var hits = new List<LogSearchHit>();
        if (!File.Exists(path)) return hits;
        // The chat client keeps writing the log, so it is opened with full sharing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(fs, Encoding.UTF8);
        int n = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            n++;
            if (line.Contains(query, StringComparison.OrdinalIgnoreCase)) hits.Add(new LogSearchHit(n, line));
        }
        hits.Reverse();
        if (hits.Count > MaxHits) hits.RemoveRange(MaxHits, hits.Count - MaxHits);
        return hits;
    }
}
