using System;
using System.Collections.Generic;
using System.Linq;
using MimeKit;

namespace BriroNor.Mail.Items;

/// <summary>A postal address; any part may be absent.</summary>
public sealed record PostalAddress(string? Street, string? City, string? State, string? PostalCode, string? Country)
{
    /// <summary>
    /// Parts that are only whitespace count as absent.
    /// </summary>
    public bool IsEmpty => new[] { Street, City, State, PostalCode, Country }.All(string.IsNullOrWhiteSpace);

    /// <summary>
    /// City, state and postal code share one line. For example, "1 Main St", "Springfield", "12345"
    /// and no country give "1 Main St\r\nSpringfield 12345".
    /// </summary>
    public override string ToString() => string.Join("\r\n",
        new[] { Street, string.Join(" ", new[] { City, State, PostalCode }.Where(s => !string.IsNullOrWhiteSpace(s))), Country }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>
/// One contact as Outlook holds it: real names rather than one display string, the company and job
/// below that, every telephone number by its kind, the mail and street addresses, and whatever else
/// was written down about the person.
/// </summary>
public sealed class ContactInfo
{
    /// <summary>The display name the source gave; when it gave none, <see cref="Name"/> builds one.</summary>
    public string? DisplayName { get; set; }
    /// <summary>
    /// Name parts are kept apart; Name and FileAs join them.
    /// </summary>
    public string? Prefix { get; set; }
    public string? FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string? LastName { get; set; }
    public string? Suffix { get; set; }
    public string? NickName { get; set; }

    public string? Company { get; set; }
    public string? JobTitle { get; set; }
    public string? Department { get; set; }
    public string? Office { get; set; }
    public string? SpouseName { get; set; }
    public string? Hobbies { get; set; }
    public string? Notes { get; set; }

    /// <summary>The instant-messaging address.</summary>
    public string? InstantMessaging { get; set; }

    /// <summary>The business, home and other postal addresses.</summary>
    public PostalAddress? BusinessAddress { get; set; }
    public PostalAddress? HomeAddress { get; set; }
    public PostalAddress? OtherAddress { get; set; }
    /// <summary>
    /// Web pages are kept as given.
    /// </summary>
    public string? BusinessWebPage { get; set; }
    public string? PersonalWebPage { get; set; }
    public DateTime? Birthday { get; set; }
    public DateTime? Anniversary { get; set; }
    public DateTime? Modified { get; set; }

    /// <summary>"Lastname, Firstname" when both are known, as the Items pane and the export file-as it.</summary>
    public string FileAs => string.IsNullOrWhiteSpace(LastName) || string.IsNullOrWhiteSpace(FirstName)
        ? Name
        : LastName + ", " + FirstName;

    /// <summary>
    /// Name built the way Outlook builds it: an explicit display name first, then the parts
    /// joined, then the company, then the first address.
    /// </summary>
    public string Name
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DisplayName)) return DisplayName.Trim();
            var parts = string.Join(" ", new[] { FirstName, MiddleName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // For example, First "Anna" and Last "Smith" give "Anna Smith". With no name parts,
            // the company is used, then the first mail address, then "(no name)".
            return parts.Length > 0 ? parts : !string.IsNullOrWhiteSpace(Company) ? Company : Emails.FirstOrDefault()?.Address ?? "(no name)";
        }
    }

    /// <summary>E-mail addresses in the order the source gave them; the first is Outlook's Email 1.</summary>
    public List<MailPerson> Emails { get; } = new();

    /// <summary>Telephone numbers by their kind.</summary>
    public Dictionary<PhoneKind, string> Phones { get; } = new();

    /// <summary>
    /// Category names as given; the list is never null.
    /// </summary>
    public List<string> Categories { get; } = new();

    /// <summary>Ids of the entries this contact holds.</summary>
    public List<string> Children { get; } = new();
}

/// <summary>A distribution list (contact group): a name and its members' mail addresses, which are
/// kept in <see cref="Members"/>.</summary>
public sealed class DistributionListInfo
{
    /// <summary>
    /// Never null; it is empty until set.
    /// </summary>
    public string Name { get; set; } = "";
    public List<MailPerson> Members { get; } = new();
    public List<string> Categories { get; } = new();
    public DateTime? Modified { get; set; }
}

/// <summary>A task: its subject, body as text, dates and importance.</summary>
public sealed class TaskInfo
{
    public string Subject { get; set; } = "";
    public string? Body { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? Due { get; set; }
    public DateTime? Completed { get; set; }
    public DateTime? Reminder { get; set; }

    /// <summary>0 low, 1 normal, 2 high.</summary>
    public int Importance { get; set; } = 1;

    public List<string> Categories { get; } = new();
    public DateTime? Modified { get; set; }
}

/// <summary>
/// One appointment or event, Outlook-style: instants in UTC, the zone they were written in beside
/// them, and the whole repeat rule when the event has one rather than only the dates one view generated.
/// </summary>
public sealed class AppointmentInfo
{
    public string Subject { get; set; } = "";
    public string? Body { get; set; }
    public string? Location { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public bool AllDay { get; set; }
    /// <summary>
    /// An event counts as busy unless the source says otherwise.
    /// </summary>
    public BusyStatus BusyStatus { get; set; } = BusyStatus.Busy;

    /// <summary>The zone the event was written in; <see langword="null"/> when none was named.</summary>
    public TimeZoneInfo? Zone { get; set; }

    public bool Private { get; set; }

    /// <summary>Minutes before the event the reminder fires; <see langword="null"/> when it has none.</summary>
    public int? ReminderMinutes { get; set; }

    public RecurrenceInfo? Recurrence { get; set; }
    public MailPerson? Organizer { get; set; }

    /// <summary>Participants with the response the source gave for each; the organizer stays in
    /// <see cref="Organizer"/>.</summary>
    public List<(MailPerson Person, int Response)> Attendees { get; } = new();

    public List<string> Categories { get; } = new();
    public DateTime? Modified { get; set; }

    /// <summary>The zone to read the wall times in: the one the file named, or UTC.</summary>
    public TimeZoneInfo ZoneOrUtc => Zone ?? TimeZoneInfo.Utc;

    /// <summary>
    /// The kind is forced to Utc because ConvertTimeFromUtc rejects a Local value. A stored value
    /// of any kind is taken as UTC.
    /// </summary>
    public DateTime LocalStart => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(StartUtc, DateTimeKind.Utc), ZoneOrUtc);
    public DateTime LocalEnd => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(EndUtc, DateTimeKind.Utc), ZoneOrUtc);
}

/// <summary>One note of Outlook's Notes area ("Sticky Notes"): a text and, when the source kept it,
/// the date and time written on the sheet and the last edit.</summary>
public sealed class NoteInfo
{
    /// <summary>The note's own title.</summary>
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public List<string> Categories { get; } = new();
    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }
}
