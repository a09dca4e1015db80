/*
 * Tests the timing and age helpers against a measurement period covering all of 2024, pinning down
 * how they treat exact boundaries, open ends and the time of day. Small builders create point
 * events and ranges, and each assertion checks one comparison where its result flips.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Extractor.Tests.Builders;

namespace Extractor.Tests;

/// <summary>
/// The timing and age rules every measure rests on, at their boundaries.
/// </summary>
public class TemporalOpsTests
{
    /// <summary>
    /// A null high leaves the event open-ended.
    /// </summary>
    static EventRef E(DateTime low, DateTime? high) => new() { EffectiveTime = new DateRangeRef(low, high) };
    static EventRef At(DateTime at) => E(at, at);
    static readonly MeasurementPeriod Period = new() { EffectiveTime = new DateRangeRef(new DateTime(2024, 1, 1), new DateTime(2024, 12, 31, 23, 59, 59)) };

    /// <summary>
    /// At offset 0 the birth is exactly 18 years before the period start. An offset of -1
    /// (2005-12-31) is strictly more than 18 years before, and +1 (2006-01-02) is strictly within,
    /// so both pass without abutting.
    /// </summary>
    [Theory]
    [InlineData(TemporalBound.Low, true, 0, true)]     // 18 years or more before: the exact day counts
    [InlineData(TemporalBound.Low, false, 0, false)]   // more than 18 years: the exact day does not
    [InlineData(TemporalBound.Low, false, -1, true)]
    [InlineData(TemporalBound.High, true, 0, true)]    // within 18 years: the exact day counts
    [InlineData(TemporalBound.High, false, 0, false)]
    [InlineData(TemporalBound.High, false, 1, true)]
    public void StartsBeforeStart_takes_the_amount_as_least_or_greatest_distance(TemporalBound bound, bool allowAbutting, int days, bool expected)
    {
        var birth = At(new DateTime(2006, 1, 1, 15, 0, 0).AddDays(days));   // the time of day is ignored in years
        Assert.Equal(expected, birth.StartsBeforeStart(Period, TemporalUnit.Year, bound, 18, allowAbutting));
    }

    [Fact]
    public void Offsets_after_an_end_and_the_shorter_units()
    {
        var first = At(new DateTime(2024, 3, 1, 23, 0, 0));
        // The later event is only two hours after 23:00, yet it counts as one day later, so days
        // are counted by calendar date; exactly one day passes only with abutting allowed.
        Assert.True(At(new DateTime(2024, 3, 2, 1, 0, 0)).StartsAfterEnd(first, TemporalUnit.Day, TemporalBound.Low, 1, true));
        Assert.False(At(new DateTime(2024, 3, 2, 1, 0, 0)).StartsAfterEnd(first, TemporalUnit.Day, TemporalBound.Low, 1));
        Assert.False(At(new DateTime(2024, 3, 2)).StartsAfterEnd(E(new DateTime(2024, 1, 1), null)));   // nothing starts after an open end
        // 00:59 is 1 hour 59 minutes after 23:00, within 2 hours; at 01:00 it is exactly 2 hours,
        // which fails without abutting.
        Assert.True(At(new DateTime(2024, 3, 2, 0, 59, 0)).StartsAfterEnd(first, TemporalUnit.Hour, TemporalBound.High, 2));
        Assert.False(At(new DateTime(2024, 3, 2, 1, 0, 0)).StartsAfterEnd(first, TemporalUnit.Hour, TemporalBound.High, 2));
        Assert.False(first.StartsBeforeStart(first));                                                       // strictly before by default
        // An end on 2022-09-30 is accepted as within 27 months of the period end, but a day
        // earlier is not.
        Assert.True(At(new DateTime(2022, 9, 30)).EndsBeforeEnd(Period, TemporalUnit.Month, TemporalBound.High, 27, true));
        Assert.False(At(new DateTime(2022, 9, 29)).EndsBeforeEnd(Period, TemporalUnit.Month, TemporalBound.High, 27, true));
    }

    [Fact]
    public void During_overlaps_and_ends_include_their_ends_and_an_open_end_never_comes()
    {
        // An event matching the period exactly counts as during, so both ends are inclusive.
        Assert.True(E(Period.EffectiveTime.Low, Period.EffectiveTime.High).During(Period));
        Assert.False(E(new DateTime(2024, 12, 31), null).During(Period));
        Assert.True(E(new DateTime(2020, 1, 1), null).Overlaps(Period));
        // This event ends one second before the period starts, so it does not overlap.
        Assert.False(E(new DateTime(2020, 1, 1), new DateTime(2023, 12, 31, 23, 59, 59)).Overlaps(Period));
        Assert.False(E(new DateTime(2024, 2, 1), null).EndsDuring(Period));
        // Two events on the same date match whatever their times of day.
        Assert.True(At(new DateTime(2024, 3, 1, 23, 59, 0)).StartsDuringDayOf(At(new DateTime(2024, 3, 1, 8, 0, 0))));
        Assert.True(((DateTime?)new DateTime(2024, 12, 31, 23, 59, 59)).During(Period.EffectiveTime));
        Assert.False(((DateTime?)null).During(Period.EffectiveTime));
    }

    [Fact]
    public void Ages_count_whole_years_and_calendar_days()
    {
        PatientRoot Born(DateTime birth) => new CatBuilder(birth).Build();
        // A 22:00 birth on 2006-01-01 is already 18 at the period start, so the hour of birth is
        // ignored.
        Assert.Equal(18, Born(new DateTime(2006, 1, 1, 22, 0, 0)).AgeAtStart(Period));
        Assert.Equal(17, Born(new DateTime(2006, 1, 2)).AgeAtStart(Period));
        Assert.Equal(18, Born(new DateTime(2006, 1, 2)).AgeAtEnd(Period));
        Assert.True(Born(new DateTime(1970, 1, 1)).AgeAtEndBetween(Period, 46, 54));
        // A leap-day birth reaches 64 on the leap day 64 years later.
        Assert.True(Born(new DateTime(1960, 2, 29)).AgeAtStart(At(new DateTime(2024, 2, 29))).Between(64, 64));

        var birth = Born(new DateTime(2022, 1, 1, 12, 0, 0)).Birth;
        var day42 = At(new DateTime(2022, 2, 12, 1, 0, 0));
        // From 2022-01-01 to 2022-02-12 is 42 calendar days (31 + 11), even though the event's
        // hour is earlier than the birth hour.
        Assert.True(TemporalOps.CalendarAgeInDaysAt(birth, day42, TemporalBound.High, 42, true));
        Assert.False(TemporalOps.CalendarAgeInDaysAt(birth, day42, TemporalBound.High, 42));
        // Under Low, 43 passes and 42 fails for this 42-day age.
        Assert.True(TemporalOps.CalendarAgeInDaysAt(birth, day42, TemporalBound.Low, 43));
        Assert.False(TemporalOps.CalendarAgeInDaysAt(birth, day42, TemporalBound.Low, 42));
        // The second flag decides whether the upper end is included.
        Assert.True(80.0.Between(1, 80, true, true));
        Assert.False(80.0.Between(1, 80, true, false));
    }
}
