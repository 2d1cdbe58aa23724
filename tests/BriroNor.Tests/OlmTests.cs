/*
 * Builds an OLM archive as a zip file holding mail, a contact, a group, a recurring event, a task
 * and a note. It checks how the OLM reader lays this out and what the PST exporter writes from it,
 * down to the bytes of the recurrence blob and the root folder's entry id. WriteArchive is
 * internal static so that other test classes can reuse the same archive in mixed selections. The
 * second test opens a PST, the archive, a loose EML file and an mbox file together through
 * MailSources and walks the combined folder tree.
 */
using System.IO.Compression;
using BriroNor.Core.Conversion;
using BriroNor.Core.Messaging;
using BriroNor.Mail;
using BriroNor.Mail.Olm;

namespace BriroNor.Tests;

public class OlmTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("olm").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds one email element where read sets both the read flag and the received day: the read
    /// copy is dated the 2nd and the unread copy the 3rd.
    /// </summary>
    static string Email(string subject, bool read) => $"""
        <email><OPFMessageCopySubject>{subject}</OPFMessageCopySubject>
        <OPFMessageCopyBody>Text of {subject}</OPFMessageCopyBody>
        <OPFMessageCopyReceivedTime>2026-02-0{(read ? 2 : 3)}T09:00:00</OPFMessageCopyReceivedTime>
        <OPFMessageGetIsRead>{(read ? 1 : 0)}</OPFMessageGetIsRead>
        <OPFMessageCopyFromAddresses><emailAddress OPFContactEmailAddressName="Ann" OPFContactEmailAddressAddress="ann@example.com"/></OPFMessageCopyFromAddresses>
        <OPFMessageCopyToAddresses><emailAddress OPFContactEmailAddressName="Bob" OPFContactEmailAddressAddress="bob@example.com"/></OPFMessageCopyToAddresses>
        </email>
        """;

    /// <summary>Two mail folders, a contact, a group, a weekly event, a task and a note.</summary>
    internal static string WriteArchive(string dir)
    {
        var path = Path.Combine(dir, "archive.olm");
        // The zip is created in Create mode and disposed when the method returns, so the path
        // handed back points at a finished archive.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next entry is created, because Create mode
        // allows only one open entry at a time.
        void Add(string name, string xml)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(xml);
        }
        // The folder name after com.microsoft.__Messages becomes the mail folder, and the account
        // directory above it becomes a top-level folder named after the account.
        Add("Accounts/ann@example.com/com.microsoft.__Messages/Inbox/message_00000.xml",
            $"<emails>{Email("Olm first", true)}{Email("Olm second", false)}</emails>");
        Add("Accounts/ann@example.com/com.microsoft.__Messages/Projects/message_00000.xml", $"<emails>{Email("Olm project", true)}</emails>");
        // One contact with one address; the Contacts folder later counts two items, this contact
        // plus the Team group from Groups.xml.
        Add("Address Book/Contacts.xml", """
            <contacts><contact><OPFContactCopyDisplayName>Carla Contact</OPFContactCopyDisplayName>
            <OPFContactCopyFirstName>Carla</OPFContactCopyFirstName><OPFContactCopyLastName>Contact</OPFContactCopyLastName>
            <OPFContactCopyCellPhone>+47 123</OPFContactCopyCellPhone>
            <OPFContactCopyEmailAddressList><contactEmailAddress OPFContactEmailAddressAddress="carla@example.com" OPFContactEmailAddressType="0"/></OPFContactCopyEmailAddressList>
            </contact></contacts>
            """);
        Add("Address Book/Groups.xml", """
            <groups><group><OPFGroupCopyDisplayName>Team</OPFGroupCopyDisplayName>
            <OPFGroupCopyMemberList><emailAddress OPFContactEmailAddressName="Bob" OPFContactEmailAddressAddress="bob@example.com"/></OPFGroupCopyMemberList>
            </group></groups>
            """);
        // A weekly event on two weekdays, limited to six occurrences; the export test reads all
        // three values back from the recurrence blob.
        Add("Calendar/Calendar.xml", """
            <appointments><appointment><OPFCalendarEventCopySummary>Standup</OPFCalendarEventCopySummary>
            <OPFCalendarEventCopyStartTime>2026-03-02T08:00:00</OPFCalendarEventCopyStartTime>
            <OPFCalendarEventCopyEndTime>2026-03-02T08:15:00</OPFCalendarEventCopyEndTime>
            <OPFCalendarEventCopyStartTimeZone>Europe/Oslo</OPFCalendarEventCopyStartTimeZone>
            <OPFCalendarEventIsRecurring>1</OPFCalendarEventIsRecurring>
            <OPFCalendarEventCopyRecurrence><OPFRecurrencePattern><OPFRecurrencePatternType>OPFRecurrencePatternWeekly</OPFRecurrencePatternType>
            <OPFRecurrencePatternInterval>1</OPFRecurrencePatternInterval>
            <OPFRecurrencePatternDaysOfWeek><monday>1</monday><wednesday>1</wednesday></OPFRecurrencePatternDaysOfWeek></OPFRecurrencePattern>
            <OPFRecurrenceIsNumbered>1</OPFRecurrenceIsNumbered><OPFRecurrenceGetOccurenceCount>6</OPFRecurrenceGetOccurenceCount>
            </OPFCalendarEventCopyRecurrence></appointment></appointments>
            """);
        Add("Tasks/Tasks.xml", "<tasks><task><OPFTaskCopyName>File taxes</OPFTaskCopyName><OPFTaskCopyDueDateTime>2026-04-30T00:00:00</OPFTaskCopyDueDateTime></task></tasks>");
        Add("Notes/Notes.xml", "<notes><note><OPFNoteCopyTitle>Idea</OPFNoteCopyTitle><OPFNoteCopyText>Buy milk</OPFNoteCopyText></note></notes>");
        return path;
    }

    [Fact]
    public void An_OLM_archive_opens_with_its_mail_and_items_and_exports_to_PST()
    {
        using var source = OlmSource.Open([WriteArchive(_dir)]);
        var account = Assert.Single(source.RootFolder.Children, f => f.Name == "ann@example.com");
        var inbox = account.Children.Single(f => f.Name == "Inbox");
        Assert.Equal(new[] { "Olm second", "Olm first" }, source.GetItems(inbox.Nid).Select(i => i.Subject));
        var calendar = source.RootFolder.Children.Single(f => f.Name == "Calendar");
        var standup = Assert.Single(source.GetItems(calendar.Nid));
        // The reader describes the recurrence in readable text inside the item's body.
        Assert.Contains("Every week on Monday, Wednesday", source.GetDetail(standup.Nid).Body);
        // Ordinal order puts the lowercase account name after the capitalised folder names.
        Assert.Equal(new[] { "Calendar", "Contacts", "Notes", "Tasks", "ann@example.com" }, source.RootFolder.Children.Select(f => f.Name).Order(StringComparer.Ordinal));
        Assert.Equal(2, source.RootFolder.Children.Single(f => f.Name == "Contacts").ItemCount);

        var output = Path.Combine(_dir, "olm.pst");
        var result = PstExporter.Export(source, output);
        Assert.Equal(0, result.FailedItems);
        // Eight items: three mails, one contact, one group, one event, one task and one note.
        Assert.Equal(8, result.Items);
        using var pst = PstFile.Open(output);
        var top = pst.GetFolder(StoreLayout.FindIpmSubtree(pst)).SubFolders();
        var pstCalendar = top.Single(f => f.Name == "Calendar");
        Assert.Equal("IPF.Appointment", pstCalendar.ContainerClass);
        var appointment = Assert.Single(pstCalendar.Messages());
        Assert.Equal("IPM.Appointment", appointment.MessageClass);
        // The recurrence property is a named property, so its tag is looked up in the store's
        // named property map by the entry whose Lid is 0x8216.
        var recurrence = pst.NamedProperties.ById.Single(p => p.Value.Lid == 0x8216).Key;
        var blob = appointment.Properties.GetBinary(recurrence)!;
        Assert.Equal(0x200B, BitConverter.ToUInt16(blob, 4));        // weekly
        Assert.Equal(0b0001010u, BitConverter.ToUInt32(blob, 22));  // Monday and Wednesday
        Assert.Equal(6u, BitConverter.ToUInt32(blob, 30));          // six occurrences
        var root = pst.GetFolder(0x122).Properties;
        // The root folder's appointment entry id must point at the exported Calendar folder, with
        // its node id read from bytes 20 to 23.
        Assert.Equal(pstCalendar.Nid, BitConverter.ToUInt32(root.GetBinary(PropIds.IpmAppointmentEntryId)!, 20));
        Assert.Equal("IPM.Contact", top.Single(f => f.Name == "Contacts").Messages().First().MessageClass);
    }

    [Fact]
    public void A_mixed_selection_opens_every_reader_through_MailSources()
    {
        // WriteSample(3) writes a PST to a temporary path, which this test deletes itself in the
        // finally block.
        var pstPath = PstWriterTests.WriteSample(3);
        try
        {
            File.WriteAllText(Path.Combine(_dir, "letter.eml"), "From: a@example.com\r\nSubject: Loose letter\r\n\r\nHi\r\n");
            File.WriteAllText(Path.Combine(_dir, "box.mbox"), "From a@example.com Tue Mar  3 10:00:00 2026\nFrom: a@example.com\nSubject: Boxed\n\nHi\n");
            using var source = MailSources.Open([pstPath, WriteArchive(_dir), Path.Combine(_dir, "letter.eml"), Path.Combine(_dir, "box.mbox")]);
            var subjects = new List<string>();
            // Walks every folder depth first and gathers all subjects, since each input lands at a
            // different place in the tree.
            void Walk(BriroNor.Core.Preview.PreviewFolder f)
            {
                subjects.AddRange(source.GetItems(f.Nid).Select(i => i.Subject));
                foreach (var c in f.Children) Walk(c);
            }
            Walk(source.RootFolder);
            Assert.Contains("Quarterly report", subjects);
            Assert.Contains("Olm project", subjects);
            Assert.Contains("Loose letter", subjects);
            Assert.Contains("Boxed", subjects);
            var pstFolder = source.RootFolder.Children.Single(f => f.Name == "Sample store");
            // The sample store's Inbox has a single subfolder, which holds the one message read
            // next.
            var work = pstFolder.Children.Single(f => f.Name == "Inbox").Children.Single();
            // ReadDocument returns the whole message with its attachments: one file named
            // report.bin and one attached email.
            var document = source.ReadDocument(source.ItemIds(work.Nid).Single());
            Assert.Equal("Quarterly report", document.Subject);
            Assert.Contains(document.Files, f => f.FileName == "report.bin");
            Assert.Single(document.AttachedEmails);
        }
        finally { File.Delete(pstPath); }
    }
}
