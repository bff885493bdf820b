/*
 * Holds static lookup tables of option names, default colors and brush types. DefaultColorOptions
 * gives a hex color string for each option name, and DotMap maps each dot-prefixed key to one of
 * those names, covering every default except the six RainbowGradient stops. BrushTypeMap and
 * BrushTypeLabels translate between display labels and short brush codes in opposite directions.
 * All keys use the default case-sensitive comparison, so casing must match exactly, as with the
 * distinct keys Pagefromsys and PagefromSystem.
 */
using System.Collections.Generic;

namespace ColorConfigure.Services
{
    public static class Defaults
    {
        /// <summary>
        /// Forty-one entries: thirty-five named options plus six gradient stops numbered 1 to 6.
        /// Chat uses an eight-digit hex value while the rest use six digits, so whatever parses
        /// these must accept both lengths. The readonly modifier only stops the field being
        /// reassigned, and callers can still add, remove or change entries.
        /// </summary>
        public static readonly Dictionary<string, string> DefaultColorOptions = new()
        {
            // Chat text area
            ["Chat"] = "#FFFFFFFF",

            // Common
            ["Time"] = "#A0A0A0",

            // Boxed status/event colors
            ["NameChange"] = "#00CED1",
            ["EnterRoom"] = "#1E90FF",
            ["LeaveRoom"] = "#1E90FF",
            ["SignOff"] = "#1E90FF",
            ["Erasing"] = "#FFE4E1",

            // File/error
            ["ErrorFile"] = "#FF0000",
            ["NotFoundFile"] = "#FF0000",

            // Notices/messages
            ["Sorry"] = "#FF6347",
            ["NoResults"] = "#DC143C",
            ["PlayerEnabled"] = "#DC143C",
            ["PageFrom"] = "#FF6347",
            ["Shouting"] = "#5F9EA0",

            // User/game
            ["UserLoggedOn"] = "#FF6347",
            ["UserPlayed"] = "#DAA520",

            // Offers / Whisper
            ["OfferTo"] = "#009600",
            ["OfferFrom"] = "#009600",
            ["Whisper"] = "#008000",
            ["MessageFrom"] = "#ADFF2F",

            // Roles/tools
            ["Admin"] = "#FF6347",
            ["Wizard"] = "#00BFFF",
            ["God"] = "#FFD700",

            // Status flags
            ["HaveOwner"] = "#D7A520",
            ["HaveGod"] = "#D7A520",
            ["HaveWizard"] = "#00BFFF",

            ["Hidden"] = "#B0C4DE",
            ["NotHidden"] = "#FF6347",

            // Pages
            ["PagefromTracker"] = "#822BE2",
            ["Pagefromsys"] = "#EAE8AA",
            ["PagefromSystem"] = "#EAE8AA",
            ["OwnerPage"] = "#FF6347",

            // Files / undefined
            ["Requestfile"] = "#FF8C00",
            ["Receivedfile"] = "#006400",
            ["Undefined"] = "#A0A0A0",

            // Rainbow 6-stop gradient
            ["RainbowGradient1"] = "#6DB2A3",
            ["RainbowGradient2"] = "#6D80B2",
            ["RainbowGradient3"] = "#938457",
            ["RainbowGradient4"] = "#578093",
            ["RainbowGradient5"] = "#6DA1B2",
            ["RainbowGradient6"] = "#7D5793"
        };

        /// <summary>
        /// Each value is its key with the dot prefix removed, for example dotOfferTo gives OfferTo.
        /// Each value names both a DefaultColorOptions key and a PreviewData entry, so a new option
        /// must be added to all three tables to be found in each.
        /// </summary>
        public static readonly Dictionary<string, string> DotMap = new()
        {
            // Base
            ["dotTime"] = "Time",
            ["dotChat"] = "Chat",

            // Status / Events
            ["dotNameChange"] = "NameChange",
            ["dotEnterRoom"] = "EnterRoom",
            ["dotLeaveRoom"] = "LeaveRoom",
            ["dotSignOff"] = "SignOff",
            ["dotErasing"] = "Erasing",

            // File / Error
            ["dotErrorFile"] = "ErrorFile",
            ["dotNotFoundFile"] = "NotFoundFile",

            // Messages / Notices
            ["dotSorry"] = "Sorry",
            ["dotNoResults"] = "NoResults",
            ["dotPlayerEnabled"] = "PlayerEnabled",
            ["dotPageFrom"] = "PageFrom",
            ["dotShouting"] = "Shouting",

            // User / Game
            ["dotUserLoggedOn"] = "UserLoggedOn",
            ["dotUserPlayed"] = "UserPlayed",

            // Offers / Whisper
            ["dotOfferTo"] = "OfferTo",
            ["dotOfferFrom"] = "OfferFrom",
            ["dotWhisper"] = "Whisper",
            ["dotMessageFrom"] = "MessageFrom",

            // Roles / Tools
            ["dotAdmin"] = "Admin",
            ["dotWizard"] = "Wizard",
            ["dotGod"] = "God",

            // Status flags
            ["dotHaveOwner"] = "HaveOwner",
            ["dotHaveGod"] = "HaveGod",
            ["dotHaveWizard"] = "HaveWizard",

            ["dotHidden"] = "Hidden",
            ["dotNotHidden"] = "NotHidden",

            // Pages & Files
            ["dotPagefromTracker"] = "PagefromTracker",
            ["dotPagefromsys"] = "Pagefromsys",
            ["dotPagefromSystem"] = "PagefromSystem",
            ["dotOwnerPage"] = "OwnerPage",

            ["dotRequestfile"] = "Requestfile",
            ["dotReceivedfile"] = "Receivedfile",
            ["dotUndefined"] = "Undefined"
        };

        /// <summary>
        /// Maps a label to a code: for example the label Image Brush w/Linear gives ImageLinear.
        /// Both maps hold the same eight pairs reversed, so a label or code added to one must also
        /// be added to the other for a round trip to return the starting value.
        /// </summary>
        public static readonly Dictionary<string, string> BrushTypeMap = new()
        {
            ["None"] = "None",
            ["Color"] = "Color",
            ["Linear Gradient"] = "Linear",
            ["Radial Gradient"] = "Radial",
            ["Image Brush"] = "ImageOnly",
            ["Image Brush w/Color"] = "ImageColor",
            ["Image Brush w/Linear"] = "ImageLinear",
            ["Image Brush w/Radial"] = "ImageRadial"
        };

        /// <summary>
        /// Maps a code to a label, the reverse of BrushTypeMap. Looking up a code that is not
        /// listed, such as a lower-case color, throws KeyNotFoundException when the indexer is
        /// used.
        /// </summary>
        public static readonly Dictionary<string, string> BrushTypeLabels = new()
        {
            ["None"] = "None",
            ["Color"] = "Color",
            ["Linear"] = "Linear Gradient",
            ["Radial"] = "Radial Gradient",
            ["ImageOnly"] = "Image Brush",
            ["ImageColor"] = "Image Brush w/Color",
            ["ImageLinear"] = "Image Brush w/Linear",
            ["ImageRadial"] = "Image Brush w/Radial"
        };
    }
}
