using System.Xml;
using ColorConfigure.Services;
using Xunit;

namespace LogCastle.Tests;

/// <summary>
/// Runs ColorConfigure's ConfigService against a settings file in a temporary folder, which
/// XDG_DATA_HOME makes the LocalApplicationData folder on Linux.
/// </summary>
[Collection("AppData")]
public sealed class ColorConfigureTests : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Directory.CreateTempSubdirectory("cc-tests-").FullName;
    private string SettingsFile => Path.Combine(_dataHome, "LogCastle", "Settings.config");

    public ColorConfigureTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_dataHome, recursive: true);
    }

    [Fact]
    public void SavedColourIsReadByTheNextStart()
    {
        new ConfigService().SetColorOption("EnterRoom", "#123456");

        var next = new ConfigService();

        Assert.Equal(SettingsFile, next.ConfigFilePath);
        Assert.Equal("#123456", next.Colors["EnterRoom"]);
    }

    [Fact]
    public void DefaultWritesEveryDefaultColour()
    {
        var config = new ConfigService();
        config.SetColorOption("Time", "#010101");

        config.SetColorOptionsBulk(Defaults.DefaultColorOptions);
        config.RefreshCache();

        var expected = Defaults.DefaultColorOptions.OrderBy(kv => kv.Key);
        Assert.Equal(expected, config.Colors.OrderBy(kv => kv.Key));
        Assert.Equal(expected, new ConfigService().Colors.OrderBy(kv => kv.Key));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("<Parameters />")]
    [InlineData("<Parameters><Settings><ColorOptions><Chat>#FF0000</Chat></ColorOptions></Settings></Parameters>")]
    public void MissingOrPartialFileIsRepairedToTheSkeleton(string? content)
    {
        if (content != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, content);
        }

        _ = new ConfigService();

        var doc = new XmlDocument();
        doc.Load(SettingsFile);
        Assert.NotNull(doc.SelectSingleNode("/Parameters/Settings/General"));
        Assert.NotNull(doc.SelectSingleNode("/Parameters/Settings/ColorOptions"));
    }

    [Fact]
    public void BrushTypeMapAndBrushTypeLabelsAreEachOthersInverse()
    {
        Assert.Equal(Defaults.BrushTypeMap.Count, Defaults.BrushTypeLabels.Count);
        foreach (var (label, stored) in Defaults.BrushTypeMap)
            Assert.Equal(label, Defaults.BrushTypeLabels[stored]);
    }
}
