using LogCastle.Models;

namespace LogCastle.Services;

public sealed partial class TranslationService
{
    /// <summary>
    /// Gives a whisper card its translated body. The card keeps the original for the translation
    /// icon, and HasTranslation is set last, so the card rebuilds once with the icon in place.
    /// </summary>
    public async Task TranslateIncomingAsync(WhisperCardData card, string body, string userName)
    {
        var translated = await TranslateIncomingTextAsync(body, userName);
        if (translated is null) return;
        card.OriginalBodyForTranslation = body;
        // The translation gets the same emote, link and keyword handling as the original body,
        // and its colour, which is the whisper kind's as the name's is; a markdown body comes back
        // null from the builder and is shown as plain text.
        card.TranslatedInlines = InlineDescriptorBuilder.Build(translated, _settings.Config, App.State, false, card.NameColor)
            ?? [InlineDescriptor.CreateText(translated, card.NameColor, false, false, false, false)];
        card.HasTranslation = true;
    }
}
