using Xunit;

namespace LogCastle.Tests;

/// <summary>
/// Tests that point the per-user data folder elsewhere change a process-wide environment
/// variable, so every class that does so joins this collection and none of them run in parallel.
/// </summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection
{
}
