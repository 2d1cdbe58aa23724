/*
 * Serializes a RecurrenceInfo into the binary appointment recurrence pattern, with no exceptions.
 * Write appends little-endian fields to a byte list in a fixed order, taking frequency, pattern
 * type and period from the recurrence kind. FirstDateTime and Minutes turn dates into the minute
 * counts from 1601-01-01 that these fields hold.
 */
using System.Buffers.Binary;

namespace BriroNor.Mail.Items;

/// <summary>The AppointmentRecurrencePattern of MS-OXOCAL 2.2.1.44 (PidLidAppointmentRecur),
/// without exceptions.</summary>
public static class RecurrenceBlob
{
    static readonly DateTime Epoch = new(1601, 1, 1);
    const uint NoEndDate = 0x5AE980DF;

    /// <param name="startMinutes">Start of each occurrence in minutes after local midnight.</param>
    /// <param name="endMinutes">End of each occurrence in minutes after local midnight.</param>
    public static byte[] Write(RecurrenceInfo r, int startMinutes, int endMinutes)
    {
        var b = new List<byte>();
        void U16(int v) { var x = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(x, (ushort)v); b.AddRange(x); }
        void U32(uint v) { var x = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(x, v); b.AddRange(x); }

        // An interval below 1 is treated as 1. Daily periods are in minutes (interval 2 gives
        // 2880), weekly ones in weeks, and monthly or yearly ones in months, so a yearly rule
        // every 2 years has period 24.
        int interval = Math.Max(1, r.Interval);
        var (frequency, patternType, period) = r.Kind switch
        {
            RecurrenceKind.Daily => (0x200A, 0, interval * 1440),
            RecurrenceKind.Weekly => (0x200B, 1, interval),
            RecurrenceKind.Monthly => (0x200C, 2, interval),
            RecurrenceKind.MonthlyNth => (0x200C, 3, interval),
            RecurrenceKind.Yearly => (0x200D, 2, 12 * interval),
            _ => (0x200D, 3, 12 * interval),
        };
        var start = r.Start.ToDateTime(TimeOnly.MinValue);
        // With no end only one occurrence is computed, because the count and the end date below
        // ignore the list in that case. Otherwise up to 100000 occurrences give the count and the
        // last date.
        var occurrences = r.Occurrences(r.End == RecurrenceEnd.Never ? 1 : 100000).ToList();

        U16(0x3004); U16(0x3004);
        U16(frequency); U16(patternType); U16(0);
        U32(FirstDateTime(r.Kind, start, period));
        U32((uint)period);
        U32(0);
        // The pattern data is a days-of-week mask for weekly rules, a day of month for monthly and
        // yearly ones (the start's day when unset), or the mask plus the week number clamped to
        // 1–5 for the Nth kinds.
        switch (patternType)
        {
            case 1: U32((uint)r.DaysOfWeek); break;
            case 2: U32((uint)(r.DayOfMonth > 0 ? r.DayOfMonth : r.Start.Day)); break;
            case 3: U32((uint)r.DaysOfWeek); U32((uint)Math.Clamp(r.Nth, 1, 5)); break;
        }
        U32(r.End switch { RecurrenceEnd.ByDate => 0x2021u, RecurrenceEnd.AfterCount => 0x2022u, _ => 0x2023u });
        // The count is 10 when there is no end, and otherwise the number of occurrences generated.
        U32(r.End == RecurrenceEnd.Never ? 10u : (uint)occurrences.Count);
        U32(0);                    // first day of the week: Sunday
        U32(0); U32(0);            // no deleted or modified instances
        U32(Minutes(start));
        U32(r.End == RecurrenceEnd.Never || occurrences.Count == 0 ? NoEndDate
            : Minutes(occurrences[^1].ToDateTime(TimeOnly.MinValue)));
        U32(0x3006); U32(0x3009);
        U32((uint)startMinutes); U32((uint)endMinutes);
        U16(0);                    // no exceptions
        U32(0); U32(0);            // reserved blocks
        return [.. b];
    }

    static uint Minutes(DateTime date) => (uint)((date - Epoch).Ticks / TimeSpan.TicksPerMinute);

    /// <summary>FirstDateTime (MS-OXOCAL 2.2.1.44.1): where the first period of the pattern falls
    /// after 1601-01-01.</summary>
    static uint FirstDateTime(RecurrenceKind kind, DateTime start, int period)
    {
        // Daily takes the start's minutes modulo the period, and weekly takes the Sunday on or
        // before the start modulo the period in minutes. The other kinds take months since January
        // 1601 modulo the period, as a date: a yearly rule from 2024-03-10 gives (423·12 + 2) mod
        // 12 = 2, so 1601-03-01, or 59·1440 = 84960 minutes.
        switch (kind)
        {
            case RecurrenceKind.Daily:
                return Minutes(start) % (uint)period;
            case RecurrenceKind.Weekly:
                var weekStart = start.AddDays(-(int)start.DayOfWeek);
                return Minutes(weekStart) % (uint)(period * 10080);
            default:
                int months = (start.Year - 1601) * 12 + start.Month - 1;
                return Minutes(Epoch.AddMonths(months % period));
        }
    }
}
