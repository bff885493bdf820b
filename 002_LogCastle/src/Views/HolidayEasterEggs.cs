/*
 * Picks a seasonal icon for a date, or null: a drumstick on November's fourth Thursday, one of
 * three at random in December before its last day, and a party popper on the last and first days
 * of the year.
 */
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

public static class HolidayEasterEggs
{
    public static PackIconKind? GetHolidayIcon(DateTime date)
    {
        if (date.Month == 11)
        {
            var thanksgiving = GetThanksgiving(date.Year);
            if (date.Day == thanksgiving.Day)
                return PackIconKind.FoodDrumstick;
        }

        if (date.Month == 12 && date.Day < 31)
            return Random.Shared.Next(3) switch
            {
                0 => PackIconKind.Gift,
                1 => PackIconKind.Snowman,
                _ => PackIconKind.PineTree
            };

        if ((date.Month == 12 && date.Day == 31) || (date.Month == 1 && date.Day == 1))
            return PackIconKind.PartyPopper;

        return null;
    }

    public static DateTime GetThanksgiving(int year)
    {
        var first     = new DateTime(year, 11, 1);
        // E.g. a Saturday 1st: (4 - 6 + 7) % 7 = 5 gives the 6th, plus 21 days the 27th.
        var firstThu  = (DayOfWeek.Thursday - first.DayOfWeek + 7) % 7;
        return first.AddDays(firstThu).AddDays(7 * 3); // 1st Thursday + 3 weeks = 4th Thursday (US fixed holiday)
    }
}
