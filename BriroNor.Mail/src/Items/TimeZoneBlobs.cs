using System.Buffers.Binary;
using System.Text;

namespace BriroNor.Mail.Items;

/// <summary>The time zone structures of MS-OXOCAL: TZSTRUCT (PidLidTimeZoneStruct) and
/// TZDEFINITION (PidLidAppointmentTimeZoneDefinition*).</summary>
public static class TimeZoneBlobs
{
    /// <summary>The 48-byte TZSTRUCT with the zone's rules in <paramref name="year"/>.</summary>
    public static byte[] Struct(TimeZoneInfo zone, int year)
    {
        var b = new byte[48];
        var (bias, daylightBias, standard, daylight) = Rules(zone, year);
        BinaryPrimitives.WriteInt32LittleEndian(b, bias);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), daylightBias);
        standard.CopyTo(b, 14);
        daylight.CopyTo(b, 32);
        return b;
    }

    /// <summary>TZDEFINITION with one rule, effective for <paramref name="year"/>; a recurring
    /// series marks it as the rule the recurrence is expanded with.</summary>
    public static byte[] Definition(TimeZoneInfo zone, int year, bool recurring)
    {
        var key = Encoding.Unicode.GetBytes(zone.Id);
        var b = new byte[10 + key.Length + 66];
        b[0] = 0x02;
        b[1] = 0x01;
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), (ushort)(6 + key.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4), 0x0002);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), (ushort)zone.Id.Length);
        key.CopyTo(b, 8);
        int r = 8 + key.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(r), 1);
        r += 2;
        b[r] = 0x02;
        b[r + 1] = 0x01;
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(r + 2), 0x003E);
        // TZRULE_FLAG_EFFECTIVE_TZREG, and TZRULE_FLAG_RECUR_CURRENT_TZREG for a series.
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(r + 4), (ushort)(recurring ? 0x0003 : 0x0002));
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(r + 6), (ushort)year);
        var (bias, daylightBias, standard, daylight) = Rules(zone, year);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(r + 22), bias);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(r + 30), daylightBias);
        standard.CopyTo(b, r + 34);
        daylight.CopyTo(b, r + 50);
        return b;
    }

    /// <summary>A zone by its id (IANA or Windows) or display name; null when none fits.</summary>
    public static TimeZoneInfo? Find(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        if (TimeZoneInfo.TryFindSystemTimeZoneById(name.Trim(), out var zone)) return zone;
        return TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(z =>
            string.Equals(z.DisplayName, name.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(z.StandardName, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Bias and daylight bias in minutes (UTC = local + bias), and the SYSTEMTIMEs of
    /// the change to standard and to daylight time; zeros for a zone without daylight time.</summary>
    static (int Bias, int DaylightBias, byte[] Standard, byte[] Daylight) Rules(TimeZoneInfo zone, int year)
    {
        int bias = -(int)zone.BaseUtcOffset.TotalMinutes;
        var jan1 = new DateTime(year, 1, 1);
        var rule = zone.GetAdjustmentRules().FirstOrDefault(r => r.DateStart <= jan1.AddYears(1) && r.DateEnd >= jan1);
        if (rule is null || rule.DaylightDelta == TimeSpan.Zero) return (bias, 0, new byte[16], new byte[16]);
        return (bias - (int)rule.BaseUtcOffsetDelta.TotalMinutes, -(int)rule.DaylightDelta.TotalMinutes,
                SystemTime(rule.DaylightTransitionEnd), SystemTime(rule.DaylightTransitionStart));
    }

    /// <summary>A yearly transition as SYSTEMTIME: year 0, month, weekday, week (5 = last), time.</summary>
    static byte[] SystemTime(TimeZoneInfo.TransitionTime t)
    {
        var b = new byte[16];
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), (ushort)t.Month);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4), (ushort)t.DayOfWeek);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), (ushort)(t.IsFixedDateRule ? t.Day : t.Week));
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(8), (ushort)t.TimeOfDay.Hour);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(10), (ushort)t.TimeOfDay.Minute);
        return b;
    }
}
