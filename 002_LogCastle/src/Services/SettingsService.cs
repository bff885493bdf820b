using System.IO;
using System.Text.Json;
using System.Xml;
using ColorConfigure.Services;

namespace LogCastle.Services;

/// <summary>
/// Loads and saves LogCastleSettingsv2.json and holds ColorConfigure's Settings.config, both in
/// %LOCALAPPDATA%\LogCastle. Uses no WPF type, so the tests link it.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions s_jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The Settings.config text as last read. ConfigService saves the file each time it is
    /// created, and that save wakes the file watcher; comparing with this text stops a reload
    /// from creating it again and so looping.
    /// </summary>
    private string _colorConfigText;

    public string SettingsFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LogCastle", "LogCastleSettingsv2.json");

    /// <summary>
    /// One object for the program's life: Reload copies into it, so a reference that a handler
    /// kept is still the one that Save writes.
    /// </summary>
    public LogCastleConfig Config { get; }

    /// <summary>The colours that ColorConfigure saves (Settings.config).</summary>
    public ConfigService ColorConfig { get; private set; }

    public SettingsService()
    {
        Config = ReadConfig() ?? new LogCastleConfig();
        ColorConfig = new ConfigService();
        _colorConfigText = File.ReadAllText(ColorConfig.ConfigFilePath);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
        File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(Config, s_jsonOptions));
    }

    /// <summary>
    /// Re-reads both files. Returns true only if what they hold differs from what was loaded;
    /// a missing or half-written settings file keeps the current settings.
    /// </summary>
    public bool Reload()
    {
        bool changed = false;
        var loaded = ReadConfig();
        if (loaded != null && JsonSerializer.Serialize(loaded, s_jsonOptions) != JsonSerializer.Serialize(Config, s_jsonOptions))
        {
            foreach (var property in typeof(LogCastleConfig).GetProperties())
            {
                property.SetValue(Config, property.GetValue(loaded));
            }
            changed = true;
        }

        // ColorConfigure may be writing the file at this moment; the next change event retries.
        ConfigService colors;
        try
        {
            if (File.ReadAllText(ColorConfig.ConfigFilePath) == _colorConfigText) return changed;
            colors = new ConfigService();
            _colorConfigText = File.ReadAllText(colors.ConfigFilePath);
        }
        catch (Exception e) when (e is IOException or XmlException)
        {
            return changed;
        }

        var before = ColorConfig.Colors;
        ColorConfig = colors;
        return changed
            || before.Count != colors.Colors.Count
            || before.Any(kv => !colors.Colors.TryGetValue(kv.Key, out var v) || v != kv.Value);
    }

    /// <summary>
    /// The colour of a ColorConfigure key (Chat, Whisper, EnterRoom, …): the saved one, else
    /// ColorConfigure's default, else white.
    /// </summary>
    public string GetColor(string key) =>
        ColorConfig.GetColorOption(key)
        ?? Defaults.DefaultColorOptions.GetValueOrDefault(key)
        ?? "#FFFFFF";

    private LogCastleConfig? ReadConfig()
    {
        try
        {
            return JsonSerializer.Deserialize<LogCastleConfig>(File.ReadAllText(SettingsFilePath), s_jsonOptions);
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return null;
        }
    }
}
