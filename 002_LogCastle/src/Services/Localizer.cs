namespace LogCastle.Services;

/// <summary>
/// Looks up user-facing text by key. Until a translation fills <see cref="Strings"/>, every
/// lookup returns the English fallback its caller passes.
/// </summary>
public sealed class Localizer
{
    public Dictionary<string, string> Strings { get; } = new(StringComparer.Ordinal);

    public string Get(string key, string fallback) =>
        Strings.TryGetValue(key, out var text) ? text : fallback;
}
