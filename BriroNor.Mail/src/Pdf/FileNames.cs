using System.Globalization;

namespace BriroNor.Mail.Pdf;

/// <summary>File and folder names for the PDF export; an instance hands out names that are
/// unique within one folder.</summary>
public sealed class FileNames
{
    readonly HashSet<string> _taken = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The name itself, or with " (2)", " (3)" … where it is taken.</summary>
    public string Reserve(string baseName)
    {
        var name = baseName;
        for (int n = 2; !_taken.Add(name); n++) name = $"{baseName} ({n})";
        return name;
    }

    public static string Folder(string name) => Clean(name, 80);

    /// <summary>"2026-03-04 0506 Subject", by the mail's date and subject.</summary>
    public static string ForEmail(MailDocument doc)
    {
        var subject = string.IsNullOrWhiteSpace(doc.Subject) ? "No subject" : doc.Subject;
        return doc.Date is { } date
            ? Clean(date.ToLocalTime().ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + " " + subject, 100)
            : Clean(subject, 100);
    }

    /// <summary>Characters that no file system takes become '_'; the result is cut to
    /// <paramref name="maxLength"/> and is never empty.</summary>
    public static string Clean(string text, int maxLength)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var chars = text.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray();
        var name = new string(chars).Trim();
        if (name.Length > maxLength) name = name[..maxLength].Trim();
        name = name.Trim('.', ' ');
        return name.Length == 0 ? "Untitled" : name;
    }

    /// <summary>The file's own extension, else one for its MIME type, else none.</summary>
    public static string Extension(string fileName, string mimeType)
    {
        var ext = Path.GetExtension(fileName);
        if (ext.Length > 1) return "." + Clean(ext[1..], 20);
        return mimeType.ToLowerInvariant() switch
        {
            "image/png" => ".png", "image/jpeg" => ".jpg", "image/gif" => ".gif", "application/pdf" => ".pdf",
            "text/plain" => ".txt", "text/html" => ".html", "text/calendar" => ".ics", "message/rfc822" => ".eml",
            _ => "",
        };
    }
}
