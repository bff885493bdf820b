namespace LogCastle.Services;

public partial class LogCastleConfig
{
    /// <summary>The server tabs that were open, reopened at the next start.</summary>
    public List<SavedTab> SavedTabs { get; set; } = new();
}
