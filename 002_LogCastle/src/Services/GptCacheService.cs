/*
 * Stores question and answer pairs as one JSON array in LocalAppData\LogCastle\gptcache.json. Each
 * lookup or update reads the whole file under a single semaphore. An update appends, trims to the
 * newest entries and rewrites the file. Failures are swallowed: lookups give null and updates
 * leave the file as it was.
 */
using System.IO;
using System.Text.Json;

namespace LogCastle.Services;

/// <summary>
/// On-disk response cache for gptquery keyed by the question.
/// Limited to 500 entries.
/// </summary>
public sealed class GptCacheService
{
    private readonly string _cachePath;
    private const int MaxEntries = 500;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public GptCacheService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LogCastle");
        Directory.CreateDirectory(dir);
        _cachePath = Path.Combine(dir, "gptcache.json");
    }

    public async Task<string?> GetCachedResponseAsync(string question)
    {
        // A missing file returns null before taking the lock.
        if (!File.Exists(_cachePath)) return null;
        await _lock.WaitAsync();
        try
        {
            var json = await File.ReadAllTextAsync(_cachePath);
            var entries = JsonSerializer.Deserialize<List<GptEntry>>(json) ?? [];
            // Matching is exact and case-sensitive; the first match wins.
            return entries.FirstOrDefault(e => e.Question == question)?.Answer;
        }
        catch { return null; }
        finally { _lock.Release(); }
    }

    public async Task UpdateCacheAsync(string question, string response)
    {
        await _lock.WaitAsync();
        try
        {
            List<GptEntry> entries;
            if (File.Exists(_cachePath))
            {
                var json = await File.ReadAllTextAsync(_cachePath);
                entries = JsonSerializer.Deserialize<List<GptEntry>>(json) ?? [];
            }
            else entries = [];
            // An existing question is never overwritten, so its first stored answer stays.
            if (entries.Any(e => e.Question == question)) return;
            entries.Add(new GptEntry { Question = question, Answer = response });
            // New entries go at the end, so trimming drops the oldest; at 501 entries Skip(1)
            // removes the first.
            if (entries.Count > MaxEntries)
                entries = entries.Skip(entries.Count - MaxEntries).ToList();
            var outJson = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = false });
            await File.WriteAllTextAsync(_cachePath, outJson);
        }
        catch { }
        finally { _lock.Release(); }
    }

    private sealed class GptEntry
    {
        public string Question { get; set; } = "";
        public string Answer { get; set; } = "";
    }
}
