using System.IO;
using SyncServerStandIn;

namespace LogCastle.Services;

public sealed partial class SyncClient
{
    /// <summary>
    /// The program creates the stand-in server here, keeping its data in %LOCALAPPDATA%\LogCastle,
    /// and the client fills the app state's sync dictionaries from it.
    /// </summary>
    public SyncClient(AppState state, IdentityService? identity)
        : this(new SyncServer(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LogCastle", "SyncServer.json")),
            () => identity?.AccountId ?? 0, () => state.Username,
            state.ReactionsByMessage, state.RepliesByChildHash, state.RepliesByParentHash,
            state.VerifiedPairings, state.MyActivePairings)
    {
    }
}
