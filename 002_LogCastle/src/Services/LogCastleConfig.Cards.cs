namespace LogCastle.Services;

public partial class LogCastleConfig
{
    /// <summary>"Cozy" or "Compact"; any other value reads as Cozy (see DensityProfile.ForCurrent).</summary>
    public string Density { get; set; } = "Cozy";
}
