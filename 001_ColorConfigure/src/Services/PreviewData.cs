/*
 * Supplies a fixed table of sample preview cards, one for each of the thirty-five option names
 * that DotMap points to. The six RainbowGradient stops have no card. Each PreviewEntry pairs a
 * CardType with three strings whose meaning depends on that type. Chat cards (Time and Chat) leave
 * all three strings empty. Whisper cards put an icon kind in the second field and the body in the
 * third, and leave the fourth empty. Accent cards carry a title, a body and an icon kind, in that
 * order.
 */
using System.Collections.Generic;

namespace ColorConfigure.Services
{
    /// <summary>
    /// A static holder whose nested enum, record and table are reached as PreviewData.CardType,
    /// PreviewData.PreviewEntry and PreviewData.Entries.
    /// </summary>
    public static class PreviewData
    {
        /// <summary>
        /// Selects the card layout and so decides how the record's three strings are read. The
        /// record's parameter names list both readings, as in HeaderOrIconKind.
        /// </summary>
        public enum CardType { Chat, Whisper, Accent, Pill }

        // Header semantics:
        //   Whisper-> Header = IconKind
        //   Accent -> Header = Title, BodyText, IconKind (last one is icon)
        public sealed record PreviewEntry(
            CardType Type,
            string HeaderOrIconKind,
            string BodyText,
            string IconKindOrPillColor);

        /// <summary>
        /// Keyed by option name with the default case-sensitive comparer, so Pagefromsys and
        /// PagefromSystem are separate cards whose bodies differ only in a capital letter. Indexing
        /// with a name that is not listed, such as RainbowGradient1, throws KeyNotFoundException,
        /// while TryGetValue returns false. Some Accent cards share an icon kind: Sorry and
        /// ErrorFile both use AlertCircle, and OfferTo and OfferFrom both use Offer, so an icon
        /// alone does not identify an option. As with any static readonly dictionary, entries can
        /// still be changed at run time.
        /// </summary>
        public static readonly Dictionary<string, PreviewEntry> Entries = new()
        {
            { "Time",
               new PreviewEntry(CardType.Chat, "", "", "") },

            { "Chat",
               new PreviewEntry(CardType.Chat, "", "", "") },

            { "NameChange",
               new PreviewEntry(CardType.Accent, "Name Change", "Guest has changed username to Test", "AccountConvert") },

            { "EnterRoom",
               new PreviewEntry(CardType.Accent, "Enter Room", "Guest entered the room.", "Login") },

            { "LeaveRoom",
               new PreviewEntry(CardType.Accent, "Leave Room", "Guest left the room.", "Logout") },

            { "SignOff",
               new PreviewEntry(CardType.Accent, "Sign Off", "Guest signed off.", "AccountOff") },

            { "Erasing",
               new PreviewEntry(CardType.Accent, "Erasing", "Erasing data now.", "Eraser") },

            { "ErrorFile",
               new PreviewEntry(CardType.Accent, "Error", "Error accessing file.", "AlertCircle") },

            { "NotFoundFile",
               new PreviewEntry(CardType.Accent, "Not Found", "File not found.", "FileAlert") },

            { "Sorry",
               new PreviewEntry(CardType.Accent, "Notice", "Sorry, an error occurred.", "AlertCircle") },

            { "NoResults",
               new PreviewEntry(CardType.Accent, "No Results", "No results found.", "MagnifyClose") },

            { "PlayerEnabled",
               new PreviewEntry(CardType.Accent, "Player Enabled", "Player is now enabled.", "PlayBox") },

            { "PageFrom",
               new PreviewEntry(CardType.Accent, "Page", "Page received from user.", "MessageAlert") },

            { "Shouting",
               new PreviewEntry(CardType.Accent, "Shout", "Shouting in the room.", "Bullhorn") },

            { "UserLoggedOn",
               new PreviewEntry(CardType.Accent, "User Logged On", "User has logged on.", "AccountCheck") },

            { "UserPlayed",
               new PreviewEntry(CardType.Accent, "User Played", "User has played a game.", "Music") },

            { "OfferTo",
               new PreviewEntry(CardType.Accent, "Offer Sent", "Offer sent to user.", "Offer") },

            { "OfferFrom",
               new PreviewEntry(CardType.Accent, "Offer Received", "Offer received from user.", "Offer") },

            { "Whisper",
               new PreviewEntry(CardType.Whisper, "EarHearing", "Whisper received.", "") },

            { "MessageFrom",
               new PreviewEntry(CardType.Whisper, "MessageArrowLeft", "Message from user.", "") },

            { "Admin",
               new PreviewEntry(CardType.Accent, "Admin", "Admin action taken.", "AccountArrowRight") },

            { "Wizard",
               new PreviewEntry(CardType.Accent, "Wizard", "Wizard spell cast.", "AccountStar") },

            { "God",
               new PreviewEntry(CardType.Accent, "God", "God mode activated.", "Crown") },

            { "HaveOwner",
               new PreviewEntry(CardType.Accent, "Have Owner", "You now have owner.", "ShieldAccount") },

            { "HaveGod",
               new PreviewEntry(CardType.Accent, "Have God", "You now have god.", "Crown") },

            { "HaveWizard",
               new PreviewEntry(CardType.Accent, "Have Wizard", "You now have wizard.", "AccountStar") },

            { "Hidden",
               new PreviewEntry(CardType.Accent, "Now Hidden", "*** You are hidden.", "EyeOff") },

            { "NotHidden",
               new PreviewEntry(CardType.Accent, "No Longer Hidden", "*** You are unhidden.", "Eye") },

            { "PagefromTracker",
               new PreviewEntry(CardType.Accent, "Tracker Page", "Tracker page received.", "MapMarkerPath") },

            { "Pagefromsys",
               new PreviewEntry(CardType.Accent, "System Page", "system page received.", "ServerNetwork") },

            { "PagefromSystem",
               new PreviewEntry(CardType.Accent, "System Page", "System page received.", "ServerNetwork") },

            { "OwnerPage",
               new PreviewEntry(CardType.Accent, "Owner Page", "Owner page sent.", "ShieldHome") },

            { "Requestfile",
               new PreviewEntry(CardType.Accent, "Requesting File", "Requesting file.", "FileDownload") },

            { "Receivedfile",
               new PreviewEntry(CardType.Accent, "Received File", "File received.", "FileDownloadOutline") },

            { "Undefined",
               new PreviewEntry(CardType.Accent, "Undefined", "Status is undefined.", "HelpCircle") },
        };
    }
}
