/*
 * Defines eleven avatar style choices, numbered implicitly from Flat at zero to Hexagon at ten.
 */
using System.Collections.Concurrent;

namespace LogCastle.Helpers
{
    public enum AvatarStyle
    {
        Flat,
        PastelTint,
        HueShift,
        Radial,
        Ring,
        RingDark,
        MonoInitial,
        Inverted,
        HalfBlock,
        Squircle,
        Hexagon
    }
}
