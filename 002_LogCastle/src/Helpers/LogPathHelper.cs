using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace LogCastle.Helpers;

/// <summary>A server whose log file is active, as offered in the add-tab menu.</summary>
public sealed record ActiveLogEntry(string ServerName, string LogFilePath);

/// <summary>
/// Knows where the chat client writes its logs. It writes one file per server and day:
/// <list type="bullet">
/// <item>PalaceChat: <c>&lt;logPath&gt;\&lt;ServerName&gt;\&lt;yyyy-MM-dd&gt;.log</c></item>
/// <item>Palace Alpha: <c>&lt;logPath&gt;\&lt;ServerName&gt; &lt;yyyy-MM-dd&gt;.txt</c>, all in one folder</item>
/// </list>
/// A server is active when its file for today exists. Uses no WPF type, so the tests link it.
/// </summary>
public static class LogPathHelper
{
    private const string DateFormat = "yyyy-MM-dd";

    // The date is always the last part of the name, so a server name may hold spaces and digits.
    private static readonly Regex s_alphaName = new(@"^(?<server>.+) (?<date>\d{4}-\d{2}-\d{2})\.txt$", RegexOptions.Compiled);
    private static readonly Regex s_chatName = new(@"^\d{4}-\d{2}-\d{2}\.log$", RegexOptions.Compiled);

    /// <summary>The servers whose log for the day of <paramref name="now"/> exists, by name.</summary>
    public static List<ActiveLogEntry> EnumerateActiveLogs(string logPath, bool palaceAlpha, DateTime now)
    {
        var result = new List<ActiveLogEntry>();
        if (!Directory.Exists(logPath)) return result;

        string date = now.ToString(DateFormat, CultureInfo.InvariantCulture);
        if (palaceAlpha)
        {
            foreach (var file in Directory.EnumerateFiles(logPath, "* " + date + ".txt"))
            {
                var m = s_alphaName.Match(Path.GetFileName(file));
                if (m.Success) result.Add(new ActiveLogEntry(m.Groups["server"].Value, file));
            }
        }
        else
        {
            foreach (var dir in Directory.EnumerateDirectories(logPath))
            {
                var file = Path.Combine(dir, date + ".log");
                if (File.Exists(file)) result.Add(new ActiveLogEntry(Path.GetFileName(dir), file));
            }
        }
        result.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.ServerName, b.ServerName));
        return result;
    }

    /// <summary>
    /// The same server's log path for another day, or null when <paramref name="logFilePath"/> is
    /// not a dated log of either layout.
    /// </summary>
    public static string? PathForDate(string logFilePath, DateTime day)
    {
        string dir = Path.GetDirectoryName(logFilePath) ?? "";
        string name = Path.GetFileName(logFilePath);
        string date = day.ToString(DateFormat, CultureInfo.InvariantCulture);
        if (s_chatName.IsMatch(name)) return Path.Combine(dir, date + ".log");
        var m = s_alphaName.Match(name);
        return m.Success ? Path.Combine(dir, m.Groups["server"].Value + " " + date + ".txt") : null;
    }
}
