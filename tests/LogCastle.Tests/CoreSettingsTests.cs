using ColorConfigure.Services;
using LogCastle.Services;
using Xunit;

namespace LogCastle.Tests;

/// <summary>
/// Settings and the GPT answer cache, against a temporary folder that XDG_DATA_HOME makes the
/// LocalApplicationData folder on Linux.
/// </summary>
[Collection("AppData")]
public sealed class CoreSettingsTests : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Directory.CreateTempSubdirectory("core-settings-").FullName;

    public CoreSettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_dataHome, recursive: true);
    }

    [Fact]
    public void SavedSettingsAreLoadedByTheNextStart()
    {
        var settings = new SettingsService();
        settings.Config.ChatFontSize = 18.5;
        settings.Config.NotifyKeywords.Add("castle");
        settings.Save();

        var next = new SettingsService();

        Assert.Equal(Path.Combine(_dataHome, "LogCastle", "LogCastleSettingsv2.json"), next.SettingsFilePath);
        Assert.Equal((18.5, "castle"), (next.Config.ChatFontSize, Assert.Single(next.Config.NotifyKeywords)));
    }

    [Fact]
    public void ReloadReportsOnlyRealChanges()
    {
        var settings = new SettingsService();
        settings.Save();
        Assert.False(settings.Reload());

        var other = new SettingsService();
        other.Config.PalaceAlpha = true;
        other.Save();
        Assert.True(settings.Reload());
        Assert.True(settings.Config.PalaceAlpha);

        File.WriteAllText(settings.SettingsFilePath, "{ half");
        Assert.False(settings.Reload());
        Assert.True(settings.Config.PalaceAlpha);
    }

    [Fact]
    public void AChangeThroughAConfigKeptBeforeAReloadIsSaved()
    {
        var settings = new SettingsService();
        var kept = settings.Config;
        var other = new SettingsService();
        other.Config.PalaceAlpha = true;
        other.Save();
        Assert.True(settings.Reload());

        kept.ChatFontSize = 18.5;
        settings.Save();

        var next = new SettingsService().Config;
        Assert.Equal((true, 18.5), (next.PalaceAlpha, next.ChatFontSize));
    }

    [Fact]
    public void ColoursComeFromSettingsConfigWithTheDefaultsBehind()
    {
        var settings = new SettingsService();
        Assert.Equal(Defaults.DefaultColorOptions["Whisper"], settings.GetColor("Whisper"));
        Assert.Equal("#FFFFFF", settings.GetColor("NoSuchKey"));
        Assert.False(settings.Reload());

        // ColorConfigure saves a colour while LogCastle runs.
        new ConfigService().SetColorOption("Whisper", "#123456");

        Assert.True(settings.Reload());
        Assert.Equal("#123456", settings.GetColor("Whisper"));
        Assert.False(settings.Reload());
    }

    [Fact]
    public async Task GptCacheKeepsTheFirstAnswerAndTheNewest500()
    {
        var cache = new GptCacheService();
        Assert.Null(await cache.GetCachedResponseAsync("q0"));

        await cache.UpdateCacheAsync("q0", "first");
        await cache.UpdateCacheAsync("q0", "second");
        Assert.Equal("first", await cache.GetCachedResponseAsync("q0"));

        for (int i = 1; i <= 500; i++) await cache.UpdateCacheAsync("q" + i, "a" + i);
        Assert.Null(await cache.GetCachedResponseAsync("q0"));
        Assert.Equal("a1", await cache.GetCachedResponseAsync("q1"));
        Assert.Equal("a500", await new GptCacheService().GetCachedResponseAsync("q500"));
    }
}
