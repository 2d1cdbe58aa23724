/*
 * Builds Outlook appointments, contacts, distribution lists, tasks and sticky notes as
 * MessageContent property bags, and produces a list row (Summary) and a text preview (Detail) for
 * each. Every builder starts from NewItem, which sets the class, subject, body, read flag, times
 * and categories. The builder then adds tagged properties through Str or Properties.Set, and named
 * properties through SetNamed or NamedStr. Summary and Detail read only the same info objects and
 * never the built message. Appointment changes the caller's recurrence object by resetting its
 * Start.
 */
using System.Text;
using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Preview;
using BriroNor.Core.Writer;

namespace BriroNor.Mail.Items;

/// <summary>The non-mail Outlook item types: calendar, contacts, distribution lists,
/// tasks, notes. Everything a .pst carries besides mail is a message object exactly
/// like mail is — same LTPs, same attachments, same recipients — so layering them over
/// <see cref="MessageContent"/> is mechanical. What makes Outlook *understand* each
/// one is its message class plus a set of property-set properties (the Calendar,
/// Task, Contact and Address property sets); the viewer only previews, and Outlook
/// does the rest — the calendar grid, the contact card, the task list, the note pad.</summary>
public static class OutlookItems
{
    // Property ids Outlook reads for the classes below (the property-set catalogue).
    private const ushort StartDate = 0x0060, EndDate = 0x0061, Generation = 0x3A05;
    private const ushort GivenName = 0x3A06, BusinessPhone = 0x3A08, HomePhone = 0x3A09,
        Surname = 0x3A11, CompanyName = 0x3A16, JobTitle = 0x3A17, Department = 0x3A18,
        Office = 0x3A19, PrimaryPhone = 0x3A1A, BusinessPhone2 = 0x3A1B, MobilePhone = 0x3A1C,
        RadioPhone = 0x3A1D, CarPhone = 0x3A1E, OtherPhone = 0x3A1F, PagerPhone = 0x3A21,
        OtherFax = 0x3A23, BusinessFax = 0x3A24, HomeFax = 0x3A25, Country = 0x3A26,
        Locality = 0x3A27, State = 0x3A28, Street = 0x3A29, PostalCode = 0x3A2A,
        AssistantPhone = 0x3A2E, HomePhone2 = 0x3A2F, CallbackPhone = 0x3A02;
    private const ushort WeddingAnniversary = 0x3A41, Birthday = 0x3A42, Hobbies = 0x3A43,
        MiddleName = 0x3A44, DisplayNamePrefix = 0x3A45, SpouseName = 0x3A48, Nickname = 0x3A4F,
        PersonalHomePage = 0x3A50, BusinessHomePage = 0x3A51, ChildrensNames = 0x3A58,
        HomeCity = 0x3A59, HomeCountry = 0x3A5A, HomePostalCode = 0x3A5B, HomeState = 0x3A5C,
        HomeStreet = 0x3A5D, OtherCity = 0x3A5F, OtherCountry = 0x3A60, OtherPostalCode = 0x3A61,
        OtherState = 0x3A62, OtherStreet = 0x3A63;
    /// <summary>PidTagNormalizedSubject.</summary>
    private const ushort NormalizedSubject = 0x0E1D;

    /// <summary>Builds an appointment: a calendar entry with start/end times and — when
    /// the appointment recurs — the recurrence definition the Calendar module expands
    /// into its weekly/monthly grid.</summary>
    public static MessageContent Appointment(AppointmentInfo a)
    {
        // NewItem runs first, so the class, subject and body exist before any item-specific
        // property is added.
        var m = NewItem("IPM.Appointment", a.Subject, a.Body, a.Modified, a.Categories);
        var p = m.Properties;
        var zone = a.ZoneOrUtc;
        // SpecifyKind only relabels the value as UTC and does not convert it, so StartUtc and
        // EndUtc must already hold UTC times.
        var start = DateTime.SpecifyKind(a.StartUtc, DateTimeKind.Utc);
        // An end earlier than the start is replaced by the start, so the duration is never
        // negative. A 10:00 start with a 09:00 end becomes a zero-length item.
        var end = DateTime.SpecifyKind(a.EndUtc < a.StartUtc ? a.StartUtc : a.EndUtc,
            DateTimeKind.Utc);
        // The local start supplies the time of day for the recurrence blob and the year for the
        // time-zone rules.
        var local = a.LocalStart;

        p.Set(PropValue.FromTime(StartDate, start));
        p.Set(PropValue.FromTime(EndDate, end));
        if (a.Private)
        {
            // Sensitivity is written only for private items; other items leave it unset.
            p.Set(PropValue.FromInt32(PropIds.Sensitivity, 2));   // Private
        }

        // The Appointment and Common properties Outlook's calendar binds to.
        var appt = PropertySets.Appointment;
        // The same start and end go to the tagged ids, two Appointment named properties and two
        // Common named properties. All of them carry identical values.
        m.SetNamed(appt, 0x820D, PropValue.FromTime(0, start));
        m.SetNamed(appt, 0x820E, PropValue.FromTime(0, end));
        m.SetNamed(PropertySets.Common, 0x8516, PropValue.FromTime(0, start));
        m.SetNamed(PropertySets.Common, 0x8517, PropValue.FromTime(0, end));
        // The duration is truncated to whole minutes: 09:00 to 10:30 gives 90, and a 45-second
        // item gives 0.
        m.SetNamed(appt, 0x8213, PropValue.FromInt32(0, (int)(end - start).TotalMinutes));
        m.SetNamed(appt, 0x8205, PropValue.FromInt32(0, (int)a.BusyStatus));
        m.SetNamed(appt, 0x8215, PropValue.FromBool(0, a.AllDay));
        if (!string.IsNullOrWhiteSpace(a.Location))
        {
            m.SetNamed(appt, 0x8208, PropValue.FromString(0, a.Location.Trim()));
        }
        m.SetNamed(PropertySets.Common, 0x8506, PropValue.FromBool(0, a.Private));
        m.SetNamed(appt, 0x8201, PropValue.FromInt32(0, 0));   // sequence
        // Any attendee makes this a meeting, which sets both flag properties below to 1 instead of
        // 0.
        var meeting = a.Attendees.Count > 0;
        m.SetNamed(appt, 0x8217, PropValue.FromInt32(0, meeting ? 1 : 0));   // state flags
        m.SetNamed(appt, 0x8218, PropValue.FromInt32(0, meeting ? 1 : 0));   // response status
        // Attendees are split by their second value into three lists, 1, 2 and 3, passed in that
        // order. Attendees with any other value are not written. The last list passed is always
        // empty.
        if (meeting)
        {
            // Organizer and attendees ride the same recipient table a message's do.
            MimeConverter.SetPeople(m, a.Organizer, null,
                a.Attendees.Where(x => x.Item2 == 1).Select(x => x.Item1),
                a.Attendees.Where(x => x.Item2 == 2).Select(x => x.Item1),
                a.Attendees.Where(x => x.Item2 == 3).Select(x => x.Item1),
                Array.Empty<MailPerson>());
        }
        // Outlook's own reminder properties, so the client pops the alarm a lead
        // time before the start.
        if (a.ReminderMinutes is { } reminderMinutes)
        {
            // The lead time in minutes is stored as given; it is not checked for being negative.
            m.SetNamed(PropertySets.Common, 0x8501, PropValue.FromInt32(0, reminderMinutes));
            // SetReminder also writes 0x8560, with the start itself. The write after it puts the
            // start minus the lead there instead, so a 10:00 start with 15 minutes gives 09:45.
            SetReminder(m, start);
            m.SetNamed(PropertySets.Common, 0x8560,
                PropValue.FromTime(0, start.AddMinutes(-reminderMinutes)));
        }
        else
        {
            // Without a reminder, only the reminder flag is written, set to false.
            SetReminder(m, null);
        }

        // The time-zone blobs — what lets Outlook render the local wall time under
        // any display zone rather than reading the UTC start literally.
        var ruleYear = local.Year;
        // Both blobs use the rules for the year of the local start, so a series spanning a rule
        // change is described by that first year's rules.
        m.SetNamed(appt, 0x8233, PropValue.FromBinary(0, TimeZoneBlobs.Struct(zone, ruleYear)));
        m.SetNamed(appt, 0x8234, PropValue.FromString(0, zone.DisplayName));
        var tzDef = TimeZoneBlobs.Definition(zone, ruleYear, recurring: false);
        // A single zone serves both ends of the appointment, so the same definition goes to both
        // properties.
        m.SetNamed(appt, 0x825E, PropValue.FromBinary(0, tzDef));              // start zone
        m.SetNamed(appt, 0x825F, PropValue.FromBinary(0, tzDef));              // end zone

        if (a.Recurrence is { } recurrence)
        {
            // These are minutes past local midnight. endMinutes can exceed a day: a 23:00 start
            // lasting two hours gives 1380 and 1500.
            var startMinutes = (int)local.TimeOfDay.TotalMinutes;
            var endMinutes = startMinutes + (int)(end - start).TotalMinutes;
            // This resets Start on the caller's recurrence to its first occurrence, or to the
            // local start date when there is none. It must come before Occurrences(100000) and
            // RecurrenceBlob.Write, which both read Start.
            recurrence.Start = recurrence.Occurrences(1).FirstOrDefault(DateOnly.FromDateTime(local));
            // The count is capped at 100000, so a series that never ends still yields a finite
            // list; only the last element is used below.
            var occurrences = recurrence.Occurrences(100000).ToList();
            m.SetNamed(appt, 0x8223, PropValue.FromBool(0, true));   // recurring
            m.SetNamed(appt, 0x8216, PropValue.FromBinary(0,
                RecurrenceBlob.Write(recurrence, startMinutes, endMinutes)));
            m.SetNamed(appt, 0x8231, PropValue.FromInt32(0, RecurrenceType(recurrence.Kind)));
            // An all-day series is described without times. Otherwise the text carries the local
            // start and start plus duration, e.g. 09:00 and 10:30.
            m.SetNamed(appt, 0x8232, PropValue.FromString(0, a.AllDay
                ? recurrence.Describe()
                : recurrence.Describe(local.TimeOfDay, local.TimeOfDay + (end - start))));
            m.SetNamed(appt, 0x8260, PropValue.FromBinary(0,
                TimeZoneBlobs.Definition(zone, ruleYear, recurring: true)));
            // Clip start/end: local midnight of the first and the last occurrence.
            m.SetNamed(appt, 0x8235, PropValue.FromTime(0,
                LocalMidnightUtc(recurrence.Start, zone)));
            // The clip end is NoEndClip when the series never ends or has no occurrences.
            // Otherwise it is local midnight of the last occurrence.
            m.SetNamed(appt, 0x8236, PropValue.FromTime(0,
                recurrence.End == RecurrenceEnd.Never || occurrences.Count == 0 ? NoEndClip
                : LocalMidnightUtc(occurrences[^1], zone)));
        }
        else
        {
            // The recurring flag is written as false explicitly, so a non-recurring item still
            // carries it.
            m.SetNamed(appt, 0x8223, PropValue.FromBool(0, false));
        }

        return m;
    }

    /// <summary>
    /// Monthly and MonthlyNth share type 3. Every kind not matched above, the yearly ones included,
    /// maps to 4.
    /// </summary>
    private static int RecurrenceType(RecurrenceKind k) => k switch
    {
        RecurrenceKind.Daily => 1,
        RecurrenceKind.Weekly => 2,
        RecurrenceKind.Monthly or RecurrenceKind.MonthlyNth => 3,
        _ => 4,   // Yearly, YearlyNth
    };

    /// <summary>Local midnight of a date in the series zone, as UTC.</summary>
    private static DateTime LocalMidnightUtc(DateOnly date, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified), zone);
    /// <summary>
    /// This fixed instant serves as the clip end of a series that has no last occurrence.
    /// </summary>
    private static readonly DateTime NoEndClip = new(4500, 8, 31, 23, 59, 0, DateTimeKind.Utc);

    /// <summary>
    /// The conditional operator binds looser than +, so the repeat marker is appended only to the
    /// time range; all-day items show just "All day".
    /// </summary>
    public static PreviewItem Summary(AppointmentInfo a) => new()
    {
        Subject = a.Subject,
        From = a.AllDay ? "All day" : $"{a.LocalStart:HH:mm}–{a.LocalEnd:HH:mm}" +
            (a.Recurrence is not null ? " · repeats" : ""),
        Date = a.StartUtc,
        IsRead = true,
        MessageClass = "IPM.Appointment",
    };

    /// <summary>
    /// Each field goes through Line, which drops blank values, so missing fields leave no label.
    /// The body follows after one empty line.
    /// </summary>
    public static PreviewDetail Detail(AppointmentInfo a)
    {
        var b = new StringBuilder();
        Line(b, "When", a.AllDay
            ? $"{a.LocalStart:dddd, dd MMMM yyyy} (all day)"
            : $"{a.LocalStart:dddd, dd MMMM yyyy HH:mm} – {a.LocalEnd:HH:mm}");
        // Zone itself is used here, not ZoneOrUtc, so an appointment without a zone shows no
        // time-zone line.
        Line(b, "Time zone", a.Zone?.DisplayName);
        Line(b, "Location", a.Location);
        if (a.Recurrence is { } r)
        {
            Line(b, "Repeats", r.Describe());
        }

        Line(b, "Organizer", a.Organizer?.ToString());
        if (a.Attendees.Count > 0)
        {
            Line(b, "Attendees", string.Join("; ", a.Attendees.Select(x => x.Item1.ToString())));
        }
        if (!string.IsNullOrWhiteSpace(a.Body))
        {
            b.AppendLine().AppendLine(a.Body.Trim());
        }
        return new PreviewDetail
        {
            Subject = a.Subject,
            Body = b.ToString().TrimEnd(),
            MessageClass = "IPM.Appointment",
            Date = a.StartUtc,
        };
    }

    // ------------------------------------------------------------------ contacts

    public static MessageContent Contact(ContactInfo c)
    {
        // The contact's name becomes its subject and its notes become the body.
        var m = NewItem("IPM.Contact", c.Name, c.Notes, c.Modified, c.Categories);
        var p = m.Properties;

        // Str writes only non-blank values and trims them, so empty fields add no property at all.
        Str(p, PropIds.DisplayName, c.Name);
        Str(p, GivenName, c.FirstName);
        Str(p, MiddleName, c.MiddleName);
        Str(p, Surname, c.LastName);
        Str(p, DisplayNamePrefix, c.Prefix);
        Str(p, Generation, c.Suffix);
        Str(p, Nickname, c.NickName);
        Str(p, CompanyName, c.Company);
        Str(p, JobTitle, c.JobTitle);
        Str(p, Department, c.Department);
        Str(p, Office, c.Office);
        Str(p, SpouseName, c.SpouseName);
        Str(p, Hobbies, c.Hobbies);
        Str(p, BusinessHomePage, c.BusinessWebPage);
        Str(p, PersonalHomePage, c.PersonalWebPage);
        // The children property is written only when there is at least one name.
        if (c.Children.Count > 0)
        {
            p.Set(PropValue.FromMultiString(ChildrensNames, c.Children));
        }

        // Birthday and anniversary are written only when present, as the times given.
        if (c.Birthday is { } bday)
        {
            p.Set(PropValue.FromTime(Birthday, bday));
        }
        if (c.Anniversary is { } ann)
        {
            p.Set(PropValue.FromTime(WeddingAnniversary, ann));
        }

        // Blank numbers are skipped. Every kind must have an entry in PhoneTags, or the indexer
        // throws KeyNotFoundException.
        foreach (var (kind, value) in c.Phones)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            p.Set(PropValue.FromString(PhoneTags[kind], value.Trim()));
        }

        // Home and Other addresses go to their own tagged ids. The business address gets tagged
        // ids only when it becomes the mailing address below.
        SetAddress(p, c.HomeAddress, HomeStreet, HomeCity, HomeState, HomePostalCode, HomeCountry);
        SetAddress(p, c.OtherAddress, OtherStreet, OtherCity, OtherState, OtherPostalCode, OtherCountry);

        // Outlook's own named properties for the three addresses: the business
        // address's parts and formatted form, then the formatted Home and Other.
        if (c.BusinessAddress is { IsEmpty: false } ba)
        {
            // The business address parts are written as named properties, with the formatted whole
            // at 0x801B.
            NamedStr(m, PropertySets.Address, 0x8045, ba.Street);
            NamedStr(m, PropertySets.Address, 0x8046, ba.City);
            NamedStr(m, PropertySets.Address, 0x8047, ba.State);
            NamedStr(m, PropertySets.Address, 0x8048, ba.PostalCode);
            NamedStr(m, PropertySets.Address, 0x8049, ba.Country);
            NamedStr(m, PropertySets.Address, 0x801B, ba.ToString());
        }
        if (c.HomeAddress is { IsEmpty: false } ha)
        {
            NamedStr(m, PropertySets.Address, 0x801A, ha.ToString());
        }
        if (c.OtherAddress is { IsEmpty: false } oa)
        {
            NamedStr(m, PropertySets.Address, 0x801C, oa.ToString());
        }
        // The mailing address: the business one, or Home when there is no business one.
        var mailing = c.BusinessAddress is { IsEmpty: false } ? c.BusinessAddress
            : c.HomeAddress is { IsEmpty: false } ? c.HomeAddress : null;
        // Business wins when it is non-empty; Home is used only without it. The id check compares
        // references, so 2 means the business address object was chosen.
        if (mailing != null)
        {
            SetAddress(p, mailing, Street, Locality, State, PostalCode, Country);
            // Postal address id: 1 home, 2 business.
            m.SetNamed(PropertySets.Address, 0x8022, PropValue.FromInt32(0, mailing == c.BusinessAddress ? 2 : 1));
        }

        // Only emails with an address type count, and at most the first three of them, in their
        // original order.
        var addressedEmails = c.Emails.Where(e => e.AddressType.Length > 0).Take(3).ToList();
        var anySlots = new uint[] { 0x8080, 0x8090, 0x80A0 };
        for (var i = 0; i < addressedEmails.Count; i++)
        {
            var e = addressedEmails[i];
            // A blank name, or one equal to the address, shows the address alone. Otherwise name N
            // and address A show as "N (A)".
            var display = string.IsNullOrWhiteSpace(e.Name) || e.Name == e.Address
                ? e.Address : e.Name.Trim() + " (" + e.Address + ")";
            NamedStr(m, PropertySets.Address, anySlots[i], display);
            // Each slot starts at its base id: +0 display text, +2 address type, +3 and +4 the
            // address, and +5 a one-off entry id built from the contact's name.
            NamedStr(m, PropertySets.Address, anySlots[i] + 2, e.AddressType);
            NamedStr(m, PropertySets.Address, anySlots[i] + 3, e.Address);
            NamedStr(m, PropertySets.Address, anySlots[i] + 4, e.Address);
            m.SetNamed(PropertySets.Address, anySlots[i] + 5,
                PropValue.FromBinary(0, Addressing.OneOffEntryId(c.Name, e.AddressType, e.Address)));
        }
        if (addressedEmails.Count > 0)
        {
            // The two properties list the used slots: three emails give the list 0, 1, 2 and the
            // mask 7, and one email gives 0 and 1.
            m.SetNamed(PropertySets.Address, 0x8028,
                PropValue.FromMultiInt32(0, Enumerable.Range(0, addressedEmails.Count).ToList()));
            m.SetNamed(PropertySets.Address, 0x8029,
                PropValue.FromInt32(0, (1 << addressedEmails.Count) - 1));
        }
        // The business web page is written twice, as this named property and as the tagged one set
        // earlier.
        NamedStr(m, PropertySets.Address, 0x8062, c.InstantMessaging);
        NamedStr(m, PropertySets.Address, 0x802B, c.BusinessWebPage);
        NamedStr(m, PropertySets.Address, 0x8005, c.FileAs);

        return m;
    }

    /// <summary>
    /// A null or empty address writes nothing. Each part goes through Str, so blank parts are
    /// skipped individually.
    /// </summary>
    private static void SetAddress(PropertyBag p, PostalAddress a,
        ushort street, ushort city, ushort state, ushort postalCode, ushort country)
    {
        if (a is null || a.IsEmpty)
        {
            return;
        }
        Str(p, street, a.Street);
        Str(p, city, a.City);
        Str(p, state, a.State);
        Str(p, postalCode, a.PostalCode);
        Str(p, country, a.Country);
    }

    /// <summary>
    /// The row shows the company, else the first email's address, else an empty string.
    /// </summary>
    public static PreviewItem Summary(ContactInfo c) => new()
    {
        Subject = c.Name,
        From = c.Company ?? c.Emails.FirstOrDefault()?.Address ?? "",
        Date = c.Modified,
        IsRead = true,
        MessageClass = "IPM.Contact",
    };

    public static PreviewDetail Detail(ContactInfo c)
    {
        var b = new StringBuilder();
        // Only the non-blank title, department and company are joined. When all are blank the
        // empty result is dropped by Line.
        Line(b, "Company", string.Join(", ",
            new[] { c.JobTitle, c.Department, c.Company }.Where(s => !string.IsNullOrWhiteSpace(s))));
        foreach (var e in c.Emails)
        {
            Line(b, "Email", e.ToString());
        }
        foreach (var (kind, v) in c.Phones)
        {
            // The phone kind's name is spaced and lowered, so BusinessFax is labelled "Business
            // fax phone".
            Line(b, Spaced(kind.ToString()) + " phone", v);
        }
        // Multi-line addresses are flattened by turning each CRLF into a comma and space.
        Line(b, "Business address", c.BusinessAddress?.ToString().Replace("\r\n", ", "));
        Line(b, "Home address", c.HomeAddress?.ToString().Replace("\r\n", ", "));
        Line(b, "Other address", c.OtherAddress?.ToString().Replace("\r\n", ", "));
        // The business web page is preferred; the personal one is shown only when the business one
        // is null.
        Line(b, "Web page", c.BusinessWebPage ?? c.PersonalWebPage);
        Line(b, "Birthday", c.Birthday?.ToString("dd MMMM yyyy"));
        if (!string.IsNullOrWhiteSpace(c.Notes))
        {
            b.AppendLine().AppendLine(c.Notes.Trim());
        }
        return new PreviewDetail
        {
            Subject = c.Name,
            From = c.Emails.FirstOrDefault()?.ToString() ?? "",
            Body = b.ToString().TrimEnd(),
            MessageClass = "IPM.Contact",
            Date = c.Modified,
        };
    }

    // -------------------------------------------------------------- distribution list

    /// <summary>A distribution list — "IPM.DistList" with the Address property set's
    /// member lists and their checksum.</summary>
    public static MessageContent DistributionList(DistributionListInfo list)
    {
        // A list has no body, so NewItem stores an empty one.
        var m = NewItem("IPM.DistList", list.Name, null, list.Modified, list.Categories);
        Str(m.Properties, PropIds.DisplayName, list.Name);
        NamedStr(m, PropertySets.Address, 0x8053, list.Name);   // list name
        // Members without an address type are dropped. The same entry-id list feeds both member
        // properties and the checksum, so all three stay consistent.
        var eids = list.Members.Where(x => x.AddressType.Length > 0)
            .Select(x => Addressing.OneOffEntryId(x.DisplayName, x.AddressType, x.Address)).ToList();
        m.SetNamed(PropertySets.Address, 0x8055,
            PropValue.FromMultiBinary(0, eids));   // Members
        m.SetNamed(PropertySets.Address, 0x8054,
            PropValue.FromMultiBinary(0, eids));   // OneOffMembers
        // In the default unchecked context the cast keeps the CRC's bits, so values at or above
        // 0x80000000 become negative ints.
        m.SetNamed(PropertySets.Address, 0x804C,
            PropValue.FromInt32(0, (int)Crc32(eids)));   // checksum
        return m;
    }

    /// <summary>
    /// The count reads "1 member" for exactly one member and "n members" otherwise, including zero.
    /// </summary>
    public static PreviewItem Summary(DistributionListInfo d) => new()
    {
        Subject = d.Name,
        From = $"{d.Members.Count} member{(d.Members.Count == 1 ? "" : "s")}",
        Date = d.Modified,
        IsRead = true,
        MessageClass = "IPM.DistList",
    };

    /// <summary>
    /// Each member's text goes on its own line.
    /// </summary>
    public static PreviewDetail Detail(DistributionListInfo d) => new()
    {
        Subject = d.Name,
        Body = string.Join("\n", d.Members.Select(x => x.ToString())),
        MessageClass = "IPM.DistList",
        Date = d.Modified,
    };

    // -------------------------------------------------------------- tasks

    /// <summary>A task — Outlook's To-Do list: importance, status, start, due,
    /// completion and reminder.</summary>
    public static MessageContent Task(TaskInfo t)
    {
        var m = NewItem("IPM.Task", t.Subject, t.Body, t.Modified, t.Categories);
        // Importance is forced into 0 to 2: 5 becomes 2 and -1 becomes 0.
        m.Properties.Set(PropValue.FromInt32(PropIds.Importance, Math.Clamp(t.Importance, 0, 2)));

        // Completion depends only on whether a completion time exists. Status, percent and the
        // complete flag all follow from it together.
        bool complete = t.Completed is not null;
        m.SetNamed(PropertySets.Task, 0x8101, PropValue.FromInt32(0, complete ? 2 : 0)); // Status 2 = complete
        m.SetNamed(PropertySets.Task, 0x8102, PropValue.FromDouble(0, complete ? 1.0 : 0.0)); // % complete
        m.SetNamed(PropertySets.Task, 0x811C, PropValue.FromBool(0, complete));       // TaskComplete

        // Start and due go both to the Task properties and to the Common ones.
        if (t.Start is { } taskStart)
        {
            // The start and due times are written as given, without any UTC relabelling.
            m.SetNamed(PropertySets.Task, 0x8104, PropValue.FromTime(0, taskStart));   // Start
            m.SetNamed(PropertySets.Common, 0x8516, PropValue.FromTime(0, taskStart));
        }
        if (t.Due is { } taskDue)
        {
            m.SetNamed(PropertySets.Task, 0x8105, PropValue.FromTime(0, taskDue));     // Due
            m.SetNamed(PropertySets.Common, 0x8517, PropValue.FromTime(0, taskDue));
        }
        if (t.Completed is { } done)
        {
            m.SetNamed(PropertySets.Task, 0x810F, PropValue.FromTime(0, done));        // DateComplete
        }
        // A task without a reminder still gets the reminder flag, set to false.
        SetReminder(m, t.Reminder);
        return m;
    }

    /// <summary>
    /// A completed task shows "Completed" even when it has a due date. An open task without one
    /// shows an empty string.
    /// </summary>
    public static PreviewItem Summary(TaskInfo t) => new()
    {
        Subject = t.Subject,
        From = t.Completed is not null ? "Completed"
            : t.Due is { } d ? $"Due {d:dd MMM yyyy}" : "",
        Date = t.Modified,
        IsRead = true,
        MessageClass = "IPM.Task",
    };

    public static PreviewDetail Detail(TaskInfo t)
    {
        var b = new StringBuilder();
        // ToLocalTime converts with the machine's zone and treats an Unspecified time as UTC, so
        // the shown date can differ from the stored one by a day.
        Line(b, "Start", t.Start?.ToLocalTime().ToString("dd MMMM yyyy"));
        Line(b, "Due", t.Due?.ToLocalTime().ToString("dd MMMM yyyy"));
        Line(b, "Completed", t.Completed?.ToLocalTime().ToString("dd MMMM yyyy"));
        Line(b, "Reminder", t.Reminder?.ToLocalTime().ToString("dd MMMM yyyy HH:mm"));
        if (!string.IsNullOrWhiteSpace(t.Body))
        {
            b.AppendLine().AppendLine(t.Body.Trim());
        }
        return new PreviewDetail
        {
            Subject = t.Subject,
            Body = b.ToString().TrimEnd(),
            MessageClass = "IPM.Task",
            Date = t.Modified,
        };
    }

    // -------------------------------------------------------------------- notes

    /// <summary>A sticky note: a yellow 200x166 note whose subject is its title or,
    /// failing that, its first line.</summary>
    public static MessageContent Note(NoteInfo n)
    {
        // A blank title falls back to the first non-empty line of the text, cut to 80 characters.
        var subject = string.IsNullOrWhiteSpace(n.Title) ? FirstLine(n.Text) : n.Title.Trim();
        var m = NewItem("IPM.StickyNote", subject, n.Text, n.Modified, n.Categories);
        if (n.Created is { } created)
        {
            // This runs after NewItem, so a known creation time replaces the modified time that
            // NewItem stored as creation time.
            m.Properties.Set(PropValue.FromTime(PropIds.CreationTime, created));
        }
        // Every note gets the same colour, width and height; NoteInfo has no say in them.
        m.SetNamed(PropertySets.Note, 0x8B00, PropValue.FromInt32(0, 3)); // Color: yellow
        m.SetNamed(PropertySets.Note, 0x8B02, PropValue.FromInt32(0, 200)); // Width
        m.SetNamed(PropertySets.Note, 0x8B03, PropValue.FromInt32(0, 166)); // Height
        return m;
    }

    /// <summary>
    /// The row's date is the modified time, falling back to the creation time.
    /// </summary>
    public static PreviewItem Summary(NoteInfo n) => new()
    {
        Subject = string.IsNullOrWhiteSpace(n.Title) ? FirstLine(n.Text) : n.Title,
        From = "",
        Date = n.Modified ?? n.Created,
        IsRead = true,
        MessageClass = "IPM.StickyNote",
    };

    public static PreviewDetail Detail(NoteInfo n) => new()
    {
        Subject = string.IsNullOrWhiteSpace(n.Title) ? FirstLine(n.Text) : n.Title,
        Body = n.Text,
        MessageClass = "IPM.StickyNote",
        Date = n.Modified ?? n.Created,
    };

    // --------------------------------------------------------------------- shared

    /// <summary>The reminder set every Outlook item carries: PidLidReminderSet with
    /// its two times (both set, or neither).</summary>
    internal static void SetReminder(MessageContent m, DateTime? at)
    {
        // The flag is written every time, true only when a time is given. The two times follow
        // only in that case.
        m.SetNamed(PropertySets.Common, 0x8503, PropValue.FromBool(0, at is not null));
        if (at is not { } when)
        {
            return;
        }
        // Both reminder times get the same value here. Appointment writes the second one again
        // afterwards.
        m.SetNamed(PropertySets.Common, 0x8502, PropValue.FromTime(0, when));
        m.SetNamed(PropertySets.Common, 0x8560, PropValue.FromTime(0, when));
    }

    /// <summary>The bits every non-mail item shares: class, subject, body, modified.</summary>
    internal static MessageContent NewItem(string messageClass, string? subject, string? body,
        DateTime? modified, IReadOnlyCollection<string> categories)
    {
        // The subject goes to three properties: subject, normalized subject and conversation
        // topic. A null subject is passed through as is.
        var m = new MessageContent();
        var p = m.Properties;
        p.Set(PropValue.FromString(PropIds.MessageClass, messageClass));
        p.Set(PropValue.FromString(PropIds.Subject, subject));
        p.Set(PropValue.FromString(0x0E1D, subject));
        p.Set(PropValue.FromString(PropIds.ConversationTopic, subject));
        // The body is always present, empty when the caller gave none.
        p.Set(PropValue.FromString(PropIds.Body, body?.Trim() ?? ""));
        // Every item built here is marked as read.
        p.Set(PropValue.FromInt32(0x0E07, 1));   // message flags: read
        // The modified time fills both the creation time and the last modification time. Note may
        // then replace the creation time.
        if (modified is not null)
        {
            var local = modified.Value;
            p.Set(PropValue.FromTime(PropIds.CreationTime, local));
            p.Set(PropValue.FromTime(0x3008, local));   // last modification time
        }
        // Categories become a multi-string "Keywords" property in the public-strings set, and only
        // when there is at least one.
        if (categories.Count > 0)
        {
            m.SetNamed(NamedPropertyMap.PS_PUBLIC_STRINGS, "Keywords",
                PropValue.FromMultiString(0, categories.ToList()));
        }
        return m;
    }

    /// <summary>
    /// Writes a trimmed tagged string, skipping null, empty and whitespace-only values.
    /// </summary>
    private static void Str(PropertyBag p, ushort id, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            p.Set(PropValue.FromString(id, value.Trim()));
        }
    }

    /// <summary>
    /// The named counterpart of Str, with the same blank-skipping and trimming.
    /// </summary>
    private static void NamedStr(MessageContent m, Guid @set, uint lid, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            m.SetNamed(set, lid, PropValue.FromString(0, value.Trim()));
        }
    }

    /// <summary>
    /// Appends "label: value" with the value trimmed, or nothing at all for a blank value.
    /// </summary>
    private static void Line(StringBuilder sb, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            sb.Append(label).Append(": ").AppendLine(value.Trim());
        }
    }

    /// <summary>
    /// Inserts a space before each capital after the first and lowers it: "BusinessFax" becomes
    /// "Business fax".
    /// </summary>
    private static string Spaced(string pascal) =>
        string.Concat(pascal.Select((ch, i) => i > 0 && char.IsUpper(ch) ? " " + char.ToLowerInvariant(ch) : ch.ToString()));

    /// <summary>
    /// Splitting on '\n' and trimming also strips a trailing '\r'. A text with no non-blank line
    /// gives "(note)", and lines over 80 characters are cut to 80.
    /// </summary>
    private static string FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) is { Length: > 0 } line
            ? line.Length > 80 ? line[..80] : line
            : "(note)";

    // Reflected CRC-32 (poly 0xEDB88320, init 0xFFFFFFFF, final inverted)
    // over the concatenated member EntryIDs.
    private static uint Crc32(IEnumerable<byte[]> parts)
    {
        // For an empty list no byte is processed, so the result is ~0xFFFFFFFF, which is 0.
        uint crc = 0xFFFFFFFF;
        foreach (var part in parts)
        {
            foreach (var x in part)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
        }
        return ~crc;
    }

    /// <summary>
    /// Maps each phone kind handled by Contact to its tagged property id. Business2 and Home2 have
    /// their own second-number ids.
    /// </summary>
    private static readonly Dictionary<PhoneKind, ushort> PhoneTags = new()
    {
        [PhoneKind.Business] = BusinessPhone,
        [PhoneKind.Business2] = BusinessPhone2,
        [PhoneKind.Home] = HomePhone,
        [PhoneKind.Home2] = HomePhone2,
        [PhoneKind.Mobile] = MobilePhone,
        [PhoneKind.BusinessFax] = BusinessFax,
        [PhoneKind.HomeFax] = HomeFax,
        [PhoneKind.OtherFax] = OtherFax,
        [PhoneKind.Pager] = PagerPhone,
        [PhoneKind.Assistant] = AssistantPhone,
        [PhoneKind.Radio] = RadioPhone,
        [PhoneKind.Primary] = PrimaryPhone,
        [PhoneKind.Other] = OtherPhone,
        [PhoneKind.Car] = CarPhone,
        [PhoneKind.Callback] = CallbackPhone,
    };
}
