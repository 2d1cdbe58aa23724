/*
 * Turns counts, byte sizes and time spans into the short English phrases the windows show, with
 * numbers grouped by the current culture.
 */
using System.Globalization;

namespace BriroNor.UI;

/// <summary>Numbers, sizes and times as the windows show them.</summary>
public static class Format
{
    /// <summary>"1 item", "2 items".</summary>
    public static string Plural(long count, string noun) =>
        count.ToString("N0", CultureInfo.CurrentCulture) + " " + noun + (count == 1 ? "" : "s");

    public static string Were(long count) => count == 1 ? "was" : "were";

    public static string Size(long bytes)
    {
        if (bytes < 1024) return bytes.ToString("N0", CultureInfo.CurrentCulture) + " bytes";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = -1;
        // 1536 bytes divides once to "1.5 KB". Values under 10 keep one decimal, and anything past
        // TB stays in TB.
        while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        return value.ToString(value < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    public static string Duration(TimeSpan time)
    {
        // A negative span shows as "0 s".
        if (time.TotalMinutes < 1) return $"{Math.Max(0, (int)time.TotalSeconds)} s";
        if (time.TotalHours < 1) return $"{(int)time.TotalMinutes} min {time.Seconds} s";
        return $"{(int)time.TotalHours} h {time.Minutes} min";
    }
}
