using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using LogCastle.Models;

namespace LogCastle.Services;

/// <summary>
/// Posts a tab's DMs (its whispers) to a Discord webhook. Discord refuses a message over 2000
/// characters, so the text goes out in several posts, split between messages where possible.
/// </summary>
public sealed class DiscordService
{
    private const int MaxMessageLength = 2000;

    private readonly AppState _state;
    private readonly SettingsService _settings;

    public DiscordService(AppState state, SettingsService settings)
    {
        _state = state;
        _settings = settings;
    }

    public async Task<bool> PostWhispersAsync(string uid, string webhookUrl)
    {
        var text = WhisperText(uid);
        if (string.IsNullOrWhiteSpace(webhookUrl) || text.Length == 0) return false;
        foreach (var chunk in Chunk(text))
        {
            if (!await PostChunkAsync(webhookUrl, chunk)) return false;
        }
        return true;
    }

    /// <summary>
    /// The whispers of the tab's log as the log writes them, one message per line. The log is
    /// read the way the tail reads it: a line without a timestamp continues the message before it.
    /// </summary>
    public string WhisperText(string uid)
    {
        if (!_state.CurrentTabs.TryGetValue(uid, out var tab) || !File.Exists(tab.LogPath)) return "";
        // The chat client keeps the log open for writing, so it is shared for read and write.
        using var stream = new FileStream(tab.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var result = new StringBuilder();
        var message = new StringBuilder();
        void Flush()
        {
            if (message.Length > 0 && LogParser.Parse(message.ToString()) is { MessageType: MessageType.Whisper } m)
                result.Append(m.RawLine).Append('\n');
            message.Clear();
        }
        while (reader.ReadLine() is { } line)
        {
            if (LogParser.StartsMessage(line)) Flush();
            else if (message.Length == 0) continue;
            else message.Append('\n');
            message.Append(line);
        }
        Flush();
        return result.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Splits at the last line break that fits; a single line longer than a Discord message is cut
    /// at the limit.
    /// </summary>
    public static IEnumerable<string> Chunk(string text)
    {
        int start = 0;
        while (start < text.Length)
        {
            int length = Math.Min(MaxMessageLength, text.Length - start);
            if (start + length < text.Length)
            {
                int cut = text.LastIndexOf('\n', start + length - 1, length);
                if (cut > start) length = cut - start;
            }
            yield return text.Substring(start, length);
            start += length;
            if (start < text.Length && text[start] == '\n') start++;
        }
    }

    /// <summary>
    /// A webhook answers 429 when posts come too fast; the chunk is sent again after the wait that
    /// Discord names.
    /// </summary>
    private static async Task<bool> PostChunkAsync(string webhookUrl, string chunk)
    {
        while (true)
        {
            using var response = await App.Http.PostAsJsonAsync(webhookUrl, new { content = chunk });
            if (response.StatusCode != HttpStatusCode.TooManyRequests) return response.IsSuccessStatusCode;
            await Task.Delay(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(1));
        }
    }
}
