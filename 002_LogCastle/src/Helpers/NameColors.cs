namespace LogCastle.Helpers;

/// <summary>
/// The colour of a sender's name and avatar on chat cards. It comes from the name alone, so each
/// sender keeps one colour, and it is never tied to the message text's colour. Uses no WPF type,
/// so the tests link it.
/// </summary>
public static class NameColors
{
    // ColorConfigure's chat preview paints the name in #008000; the others are of a like depth,
    // so they read on the dark cards and carry the avatar letter.
    private static readonly string[] s_palette =
    {
        "#008000", "#1E88E5", "#8E24AA", "#E53935", "#F4511E", "#00897B", "#3949AB", "#6D4C41",
    };

    public static string For(string userName)
    {
        // A plain sum of the characters: string.GetHashCode changes from run to run, and a
        // sender's colour should not.
        var sum = 0;
        foreach (var ch in userName) sum += ch;
        return s_palette[sum % s_palette.Length];
    }
}
