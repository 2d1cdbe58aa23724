/*
 * Expands a repeating event's rule into its dates and into an English sentence. Occurrences walks
 * periods of the rule's kind (day, week, month or year) from the one holding Start, stepping
 * Interval periods at a time. FirstOfPeriod gives each period's first day, and InPeriod gives the
 * candidate dates in it through DayIn for a day number or NthIn for an nth selected weekday.
 * Describe reads the same properties to build its text.
 */
using System.Globalization;

namespace BriroNor.Mail.Items;

/// <summary>A repeating event's rule: how often, on which days, and when it ends.</summary>
public sealed class RecurrenceInfo
{
    public RecurrenceKind Kind { get; set; }
    /// <summary>Every n days, weeks, months or years.</summary>
    public int Interval { get; set; } = 1;
    public DateOnly Start { get; set; }
    public RecurrenceEnd End { get; set; }
    public int Count { get; set; }
    public DateOnly EndDate { get; set; }
    /// <summary>Bit 0 is Sunday, bit 6 Saturday.</summary>
    public int DaysOfWeek { get; set; }
    public int DayOfMonth { get; set; }
    /// <summary>1 to 4 for the first to the fourth, 5 for the last.</summary>
    public int Nth { get; set; }
    public int Month { get; set; }

    /// <summary>The dates of the series from <see cref="Start"/>, at most <paramref name="max"/>.</summary>
    public IEnumerable<DateOnly> Occurrences(int max)
    {
        int produced = 0;
        // Zero or a negative Interval acts as 1, so the period offset keeps growing and the walk
        // always moves forward.
        int interval = Math.Max(1, Interval);
        // A series stops at its end date, its count, or after a hundred years without an end.
        var last = End == RecurrenceEnd.ByDate ? EndDate : Start.AddYears(100);
        // The loop has no exit of its own and ends only through a yield break: at the last date,
        // at the count, at max, or at a period starting after the last date.
        for (int period = 0; ; period++)
        {
            // Example: Weekly, Interval 2, Start on a Wednesday, Monday and Wednesday set. Period
            // 0 begins the Sunday before Start and gives that Monday and Wednesday. Period 1
            // (offset 2) begins two Sundays later.
            foreach (var date in InPeriod(period * interval))
            {
                // The first period can begin before Start, as a week's Sunday or a month's 1st
                // does, so its earlier dates are dropped without being counted.
                if (date < Start) continue;
                // The end date itself still counts, because only later dates stop the series.
                // AfterCount with a Count of 0 or less, or a max of 0, yields nothing.
                if (date > last || produced >= max || (End == RecurrenceEnd.AfterCount && produced >= Count)) yield break;
                produced++;
                yield return date;
            }
            // Ends a walk whose periods give no dates, such as weekly with no days set, once a
            // period begins past the last date.
            if (FirstOfPeriod(period * interval) > last) yield break;
        }
    }

    /// <summary>
    /// Weekly periods begin on the Sunday on or before Start, monthly ones on a month's 1st, and
    /// any other kind on 1 January.
    /// </summary>
    DateOnly FirstOfPeriod(int offset) => Kind switch
    {
        RecurrenceKind.Daily => Start.AddDays(offset),
        RecurrenceKind.Weekly => Start.AddDays(-(int)Start.DayOfWeek + 7 * offset),
        RecurrenceKind.Monthly or RecurrenceKind.MonthlyNth => new DateOnly(Start.Year, Start.Month, 1).AddMonths(offset),
        _ => new DateOnly(Start.Year, 1, 1).AddYears(offset),
    };

    IEnumerable<DateOnly> InPeriod(int offset)
    {
        var first = FirstOfPeriod(offset);
        switch (Kind)
        {
            case RecurrenceKind.Daily:
                yield return first;
                break;
            case RecurrenceKind.Weekly:
                for (int d = 0; d < 7; d++)
                    if ((DaysOfWeek & (1 << d)) != 0) yield return first.AddDays(d);
                break;
            case RecurrenceKind.Monthly:
                // DayOfMonth 31 falls on the 30th in April and on the 28th or 29th in February.
                yield return DayIn(first.Year, first.Month, DayOfMonth);
                break;
            case RecurrenceKind.MonthlyNth:
                if (NthIn(first.Year, first.Month) is { } nth) yield return nth;
                break;
            case RecurrenceKind.Yearly:
                yield return DayIn(first.Year, Month, DayOfMonth);
                break;
            default:
                if (NthIn(first.Year, Month) is { } yearly) yield return yearly;
                break;
        }
    }

    /// <summary>The day of a month, moved back to the month's last day where it has fewer.</summary>
    static DateOnly DayIn(int year, int month, int day)
    {
        // The month is clamped first because DaysInMonth needs a valid one; a day of 0 becomes the
        // 1st.
        month = Math.Clamp(month, 1, 12);
        return new DateOnly(year, month, Math.Clamp(day, 1, DateTime.DaysInMonth(year, month)));
    }

    /// <summary>The nth (or, for 5, the last) of the selected weekdays in a month.</summary>
    DateOnly? NthIn(int year, int month)
    {
        month = Math.Clamp(month, 1, 12);
        // Lists every day of the month that falls on any selected weekday, in order. With Tuesday
        // and Thursday both set, Nth 2 is the second of all those days, not the second Tuesday.
        var days = Enumerable.Range(1, DateTime.DaysInMonth(year, month))
            .Select(d => new DateOnly(year, month, d))
            .Where(d => (DaysOfWeek & (1 << (int)d.DayOfWeek)) != 0).ToList();
        if (days.Count == 0) return null;
        // Nth 5, or an Nth beyond the matches, picks the last; Nth 0 or below picks the first.
        // Four Mondays with Nth 5 give the fourth.
        return Nth >= 5 || Nth > days.Count ? days[^1] : days[Math.Max(1, Nth) - 1];
    }

    public string Describe()
    {
        var c = CultureInfo.InvariantCulture;
        string every(string unit) => Interval > 1 ? $"Every {Interval} {unit}s" : $"Every {unit}";
        string text = Kind switch
        {
            RecurrenceKind.Daily => every("day"),
            RecurrenceKind.Weekly => $"{every("week")} on {DayNames()}",
            RecurrenceKind.Monthly => $"{every("month")} on day {DayOfMonth}",
            RecurrenceKind.MonthlyNth => $"{every("month")} on the {NthName()} {DayNames()}",
            RecurrenceKind.Yearly => $"{every("year")} on {DayOfMonth} {c.DateTimeFormat.GetMonthName(Math.Clamp(Month, 1, 12))}",
            _ => $"{every("year")} on the {NthName()} {DayNames()} of {c.DateTimeFormat.GetMonthName(Math.Clamp(Month, 1, 12))}",
        };
        text += $", from {Start.ToString("d MMM yyyy", c)}";
        // A count end adds "n times" and a date end adds "until" and the date; any other end adds
        // nothing.
        return End switch
        {
            RecurrenceEnd.AfterCount => text + $", {Count} times",
            RecurrenceEnd.ByDate => text + $" until {EndDate.ToString("d MMM yyyy", c)}",
            _ => text,
        };
    }

    public string Describe(TimeSpan start, TimeSpan end) =>
        $"{Describe()}, {start:hh\\:mm}–{end:hh\\:mm}";

    string DayNames() => string.Join(", ", Enumerable.Range(0, 7).Where(d => (DaysOfWeek & (1 << d)) != 0)
        .Select(d => ((DayOfWeek)d).ToString()));

    /// <summary>
    /// Any value other than 1 to 4 reads "last".
    /// </summary>
    string NthName() => Nth switch { 1 => "first", 2 => "second", 3 => "third", 4 => "fourth", _ => "last" };
}
