/*
 * Declares two enums, three message kinds and thirty-one admin event kinds; each is numbered
 * implicitly from zero in declaration order.
 */
namespace LogCastle.Models
{
    public enum MessageType
    {
        Chat,
        Whisper,
        Admin
    }

    public enum AdminEventType
    {
        SignOn,
        Wizard,
        God,
        Owner,
        EnterRoom,
        LeaveRoom,
        Page,
        PageTracker,
        PageSystem,
        File,
        Privilege,
        Other,
        /// <summary>
        /// SignOff is 12. Inserting any member above it shifts this value and every later one, up
        /// to PassingThrough at 30.
        /// </summary>
        SignOff,
        Painting,
        Erasing,
        Shouting,
        SongPlay,
        NameChange,
        Sorry,
        OfferTo,
        OfferFrom,
        MessageFrom,
        Hidden,
        NotHidden,
        NoResults,
        PlayerEnabled,
        UserLoggedOn,
        ConnectionClosed,
        FileNotFound,
        Server,
        PassingThrough
    }
}
