/*
 * Declares enums for the media dock source, which defaults to None at zero, and for chat density.
 */
using System.Net.Http;

namespace LogCastle.Services
{
    public enum MediaDockSource { None, YouTube, SoundCloud }
    public enum ChatDensity { Cozy, Compact }
}
