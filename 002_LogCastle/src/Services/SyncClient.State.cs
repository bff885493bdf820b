using SyncServerStandIn;

namespace LogCastle.Services;

public sealed partial class SyncClient
{
    /// <summary>
    /// The program creates the in-memory stand-in server here, and the client fills the app
    /// state's sync dictionaries from it.
    /// </summary>
    public SyncClient(AppState state, IdentityService? identity)
        : this(new SyncServer(), () => identity?.AccountId ?? 0, () => state.Username,
            state.ReactionsByMessage, state.RepliesByChildHash, state.RepliesByParentHash,
            state.VerifiedPairings, state.MyActivePairings)
    {
    }
}
