namespace LogCastle.Services;

/// <summary>
/// One open server tab: the header shows the server name, and LogPath changes when the midnight
/// rollover moves the tab to the next day's log.
/// </summary>
public class TabState
{
    public string Uid { get; set; } = "";
    public string Header { get; set; } = "";
    public string LogPath { get; set; } = "";
}
