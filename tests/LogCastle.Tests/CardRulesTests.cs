using LogCastle.Helpers;
using LogCastle.Models;
using LogCastle.Services;
using Xunit;

namespace LogCastle.Tests;

public class CardRulesTests
{
    [Theory]
    [InlineData("this is **bold**", true)]
    [InlineData("see [docs](https://example.com/docs)", true)]
    [InlineData("# Heading", true)]
    [InlineData("5 * 3 * 2 = 30", false)]
    [InlineData("plain words", false)]
    public void DetectMarkdown_FindsMarkersOnly(string body, bool expected) =>
        Assert.Equal(expected, MarkdownRenderer.DetectMarkdown(body));

    [Fact]
    public void Render_GivesBoldItalicAndLinks()
    {
        var d = MarkdownRenderer.Render("**a** *b* [c](https://x.test/)", "#FFFFFF", false, false);
        Assert.Equal(new[] { "a", " ", "b", " ", "https://x.test/" }, d.Select(x => x.Text));
        Assert.True(d[0].Bold);
        Assert.True(d[2].Italic);
        Assert.Equal(InlineKind.Url, d[4].Kind);
    }

    [Fact]
    public void Tokenizer_SplitsKnownShortcodesAndKeepsUnknownOnes()
    {
        var tokens = new EmoticonService().TokenizeForDescriptors("at 10:30 :smile: :nope: ok").ToList();
        Assert.Equal(3, tokens.Count);
        Assert.Equal(new EmoticonService.EmoteToken(false, "at 10:30 "), tokens[0]);
        Assert.Equal(new EmoticonService.EmoteToken(true, EmoticonService.GetEmoji("smile")!), tokens[1]);
        Assert.Equal(new EmoticonService.EmoteToken(false, " :nope: ok"), tokens[2]);
    }

    [Fact]
    public void NameColor_StaysWithTheNameAndTellsNamesApart()
    {
        Assert.Equal(NameColors.For("dC"), NameColors.For("dC"));
        Assert.NotEqual(NameColors.For("Alice"), NameColors.For("Bob"));
    }

    [Fact]
    public void MediaPlayer_OnlyAudioExtensionsAreAudio()
    {
        Assert.True(InlineDescriptor.CreateMediaPlayer("https://x.test/a.MP3", ".MP3").IsAudio);
        Assert.False(InlineDescriptor.CreateMediaPlayer("https://x.test/a.mp4", ".mp4").IsAudio);
    }
}
