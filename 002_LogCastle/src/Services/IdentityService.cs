namespace LogCastle.Services;

/// <summary>
/// The user's sync identity: the account id kept in the settings, set once the sync panel has
/// created an account.
/// </summary>
public sealed class IdentityService
{
    private readonly SettingsService _settings;

    public IdentityService(SettingsService settings)
    {
        _settings = settings;
    }

    public long AccountId => _settings.Config.SyncAccountId;

    public bool HasIdentity => AccountId > 0;

    public void SetAccount(long accountId)
    {
        _settings.Config.SyncAccountId = accountId;
        _settings.Save();
    }
}
