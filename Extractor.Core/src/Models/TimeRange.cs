/*
 * Daily window that starts at a time of day and lasts Duration hours; IsActiveNow reports whether
 * the current local time falls inside it.
 */
using FluentDateTime;

namespace Extractor.Core.Models;

public class TimeRange
{
    public const int MinutesOfTheDay = 1440;

    public TimeRange()
    {
        Start = new TimeSpan(0, 0, 0);
        Duration = 23;
    }

    public TimeSpan Start { get; set; }
    public int Duration { get; set; } //In hour

    public bool IsActiveNow()
    {
        bool IsActive(DateTime dt)
        {
            var now = DateTime.Now;
            // Both bounds are inclusive, and DateTime.Now is read again for each check.
            return dt.Ticks <= now.Ticks && dt.AddHours(Duration).Ticks >= now.Ticks;
        }

        // Checking the window that began yesterday catches windows crossing midnight: a 22:00
        // start with 4 hours is still active at 01:00.
        return IsActive(DateTime.Now.BeginningOfDay().Add(Start)) ||
               IsActive(DateTime.Now.PreviousDay().BeginningOfDay().Add(Start)); //Handling overflow...
    }

    public override string ToString()
    {
        return $"Start: {Start:g}, Duration: {Duration}";
    }
}
