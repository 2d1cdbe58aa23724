/*
 * Turns one preview item into a ready-to-show list row: a fallback subject, local-time date text,
 * formatted size, an unread flag that is the inverse of IsRead, and an icon key picked from the
 * message class prefix.
 */
using Avalonia.Media;
using BriroNor.Core.Preview;

namespace BriroNor.UI.ViewModels;

public sealed class ItemVm
{
    public uint Nid { get; init; }
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public string DateText { get; init; } = "";
    public string SizeText { get; init; } = "";
    public bool HasAttachments { get; init; }
    public bool IsUnread { get; init; }
    public string Icon { get; init; } = "Mail";
    public Geometry IconData => BrandTheme.Icon(Icon);
    public Geometry AttachIcon => BrandTheme.Icon("Attach");

    public static ItemVm Create(PreviewItem i)
    {
        return new ItemVm
        {
            Nid = i.Nid,
            Subject = string.IsNullOrWhiteSpace(i.Subject) ? "(no subject)" : i.Subject,
            From = i.From,
            DateText = i.Date?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? "",
            SizeText = Format.Size(i.Size),
            HasAttachments = i.HasAttachments,
            IsUnread = !i.IsRead,
            Icon = IconFor(i.MessageClass)
        };
    }

    /// <summary>
    /// Classes that match none of the prefixes, such as "IPM.Note", fall through to "Mail".
    /// </summary>
    private static string IconFor(string cls)
    {
        if (cls.StartsWith("IPM.Appointment") || cls.StartsWith("IPM.Schedule")) return "Calendar";
        if (cls.StartsWith("IPM.Contact") || cls.StartsWith("IPM.DistList")) return "Contact";
        if (cls.StartsWith("IPM.Task")) return "Task";
        if (cls.StartsWith("IPM.StickyNote")) return "Note";
        return "Mail";
    }
}
