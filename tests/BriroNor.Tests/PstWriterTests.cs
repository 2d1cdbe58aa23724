/*
 * Writes a sample PST with PstWriter and checks that it reads back the same way through several
 * paths: PstFile and StoreLayout, the table and named-property readers, body and RTF extraction, a
 * preview session, and the external readpst tool. WriteSample, Message and the folder and
 * recipient helpers build the input. RepairTests reuses WriteSample and Message as its own
 * fixture. The two Facts differ only in the reader they use and the size of the sample.
 */
using System.Text;
using BriroNor.Core.Conversion;
using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Writer;

namespace BriroNor.Tests;

public class PstWriterTests
{
    /// <summary>A PST with Inbox/Work, a Trash folder's mail in Deleted Items, a full message
    /// in Work and 300 small ones in Inbox. Returns its path.</summary>
    internal static string WriteSample(int inboxMessages = 300)
    {
        // A GUID in the name keeps parallel tests from sharing a file, and each caller deletes the
        // file it gets.
        var path = Path.Combine(Path.GetTempPath(), $"writer-{Guid.NewGuid():N}.pst");
        using var writer = new PstWriter(path, new PstWriterOptions { DisplayName = "Sample store" });
        // A folder's parent is given either as a raw node id, as here, or as a folder handle, as
        // on the next line. The first test asserts that 0x8022 is what FindIpmSubtree returns.
        var inbox = writer.CreateFolder(0x8022, "Inbox", Folder("IPF.Note"));
        var work = writer.CreateFolder(inbox, "Work", Folder("IPF.Note"));
        writer.SetReceiveFolder(inbox);
        writer.AddMessage(work, FullMessage());
        for (int i = 0; i < inboxMessages; i++) writer.AddMessage(inbox, Message($"Message {i}", "body " + i));
        writer.AddMessage(0x8062, Message("Thrown away", "gone"));
        // Finish must run before the using scope disposes the writer, so the returned path names a
        // complete file.
        writer.Finish();
        return path;
    }

    static PropertyBag Folder(string containerClass)
    {
        var bag = new PropertyBag();
        bag.Set(PropValue.FromString(PropIds.ContainerClass, containerClass));
        return bag;
    }

    internal static MessageContent Message(string subject, string body)
    {
        var m = new MessageContent();
        m.Properties.Set(PropValue.FromString(PropIds.MessageClass, "IPM.Note"));
        m.Properties.Set(PropValue.FromString(PropIds.Subject, subject));
        m.Properties.Set(PropValue.FromString(PropIds.Body, body));
        // A fixed UTC delivery time keeps each written message identical from run to run.
        m.Properties.Set(PropValue.FromTime(PropIds.MessageDeliveryTime, new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc)));
        m.Properties.Set(PropValue.FromInt32(PropIds.MessageFlags, 1));
        return m;
    }

    static MessageContent FullMessage()
    {
        var m = Message("Quarterly report", "Plain text body");
        m.Properties.Set(PropValue.FromBinary(PropIds.Html, Encoding.UTF8.GetBytes("<html><body><p>HTML body</p></body></html>")));
        m.Properties.Set(PropValue.FromString(PropIds.SenderName, "Ann Sender"));
        m.Properties.Set(PropValue.FromString(PropIds.SenderEmailAddress, "ann@example.com"));
        m.Recipients.Add(Recipient("Bob", "bob@example.com", 1));
        m.Recipients.Add(Recipient("Cid", "cid@example.com", 2));
        // The property id 0 is left to the writer. The first test later finds the id that was
        // given to lid 0x8580 through pst.NamedProperties and reads the value with it.
        m.SetNamed(PropertySets.Common, 0x8580, PropValue.FromString(0, "a named value"));

        var file = new AttachmentContent();
        file.Properties.Set(PropValue.FromInt32(PropIds.AttachMethod, (int)AttachMethod.ByValue));
        file.Properties.Set(PropValue.FromString(PropIds.AttachLongFilename, "report.bin"));
        // The cast wraps i to 0..255, so the 20,000 bytes repeat that run; this is large enough
        // that the data does not fit in a small single value.
        file.Properties.Set(PropValue.FromBinary(PropIds.AttachDataBinary, Enumerable.Range(0, 20_000).Select(i => (byte)i).ToArray()));
        m.Attachments.Add(file);
        // AttachMethod is not set here, yet the reader reports it as EmbeddedMessage, as the
        // Single lookup further down expects.
        var mail = new AttachmentContent { EmbeddedMessage = Message("Forwarded note", "inner body") };
        mail.Properties.Set(PropValue.FromString(PropIds.DisplayName, "Forwarded note"));
        m.Attachments.Add(mail);
        return m;
    }

    static PropertyBag Recipient(string name, string address, int type)
    {
        var r = new PropertyBag();
        r.Set(PropValue.FromString(PropIds.DisplayName, name));
        r.Set(PropValue.FromString(PropIds.EmailAddress, address));
        r.Set(PropValue.FromString(PropIds.AddressType, "SMTP"));
        r.Set(PropValue.FromInt32(PropIds.RecipientType, type));
        return r;
    }

    [Fact]
    public void A_written_PST_reads_back_with_its_folders_messages_and_attachments()
    {
        var path = WriteSample();
        try
        {
            using var pst = PstFile.Open(path);
            Assert.True(pst.Header.FullCrcOk);
            Assert.Equal("Sample store", pst.DisplayName);
            Assert.Empty(pst.Ndb.Issues);

            uint subtree = StoreLayout.FindIpmSubtree(pst);
            Assert.Equal(0x8022u, subtree);
            Assert.Equal(0x8062u, StoreLayout.FindWastebasket(pst, subtree));
            var top = pst.GetFolder(subtree).SubFolders();
            // Order() sorts the names so that the check does not depend on the order in which
            // subfolders are stored.
            Assert.Equal(new[] { "Deleted Items", "Inbox" }, top.Select(f => f.Name).Order());
            var inbox = top.Single(f => f.Name == "Inbox");
            Assert.Equal(300, inbox.ContentCount);
            // Besides the count, this asserts that Messages() returns the inbox items in the order
            // AddMessage wrote them.
            Assert.Equal(Enumerable.Range(0, 300).Select(i => $"Message {i}"), inbox.Messages().Select(m => m.Subject));
            Assert.Equal("Thrown away", Assert.Single(pst.GetFolder(0x8062).Messages()).Subject);

            // The table node 0x62B is read back to check that SetReceiveFolder left exactly one
            // row, keyed by the inbox's node id.
            var receive = TableContext.Open(pst.Ndb, 0x62B).ReadRows();
            Assert.Equal(inbox.Nid, Assert.Single(receive).RowId);

            var work = Assert.Single(inbox.SubFolders());
            Assert.Equal("IPF.Note", work.ContainerClass);
            var message = Assert.Single(work.Messages());
            Assert.Equal("Quarterly report", message.Subject);
            Assert.Equal("Ann Sender", message.SenderName);
            Assert.Equal("Plain text body", BodyExtractor.GetText(message));
            Assert.Contains("HTML body", BodyExtractor.GetHtml(message));
            // Recipient types 1 and 2 read back as written. A missing type becomes 0, which would
            // fail the comparison.
            Assert.Equal(new[] { ("Bob", 1), ("Cid", 2) },
                message.Recipients().Select(r => (r.GetString(PropIds.DisplayName)!, r.GetInt32(PropIds.RecipientType) ?? 0)));

            // Single also asserts that lid 0x8580 was mapped exactly once. The dictionary key is
            // the property id that the message stores the value under.
            var named = pst.NamedProperties.ById.Single(p => p.Value.Lid == 0x8580);
            Assert.Equal(PropertySets.Common, named.Value.PropertySet);
            Assert.Equal("a named value", message.Properties.GetString(named.Key));

            var attachments = message.Attachments();
            Assert.Equal(2, attachments.Count);
            var file = attachments.Single(a => a.Method == AttachMethod.ByValue);
            Assert.Equal("report.bin", file.FileName);
            Assert.Equal(Enumerable.Range(0, 20_000).Select(i => (byte)i), file.Data!);
            var inner = attachments.Single(a => a.Method == AttachMethod.EmbeddedMessage).EmbeddedMessage!;
            Assert.Equal("Forwarded note", inner.Subject);
            Assert.Equal("inner body", BodyExtractor.GetText(inner));
            // HTML kept in an RTF body: the fallback after each \u escape is dropped.
            Assert.Equal("<p>café naïve</p>", RtfHtml.Deencapsulate(@"{\rtf1\ansi\ansicpg1252\fromhtml1 {\*\htmltag64 <p>}caf\u233\'e9 na\u239?ve{\*\htmltag72 </p>}}"));

            using var preview = BriroNor.Core.Preview.PreviewSession.OpenForConversion(path);
            var detail = preview.GetDetail(message.Nid);
            // Bob (type 1) and Cid (type 2) come back as the To and Cc lines of the preview
            // detail.
            Assert.Equal(("Bob", "Cid"), (detail.To, detail.Cc));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Readpst_lists_the_same_folders_and_messages()
    {
        // A 30-message inbox keeps the readpst run short. The counts below follow from it: 30 in
        // Inbox and 1 in Deleted Items.
        var path = WriteSample(30);
        var output = Directory.CreateTempSubdirectory("readpst").FullName;
        try
        {
            // This needs a readpst executable on the PATH; Process.Start throws if none is found.
            using (var readpst = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "readpst", ["-j", "0", "-D", "-r", "-S", "-o", output, path]) { RedirectStandardOutput = true, RedirectStandardError = true })!)
            {
                // Standard output is drained before WaitForExit, so a full pipe cannot block the
                // child process while the test waits for it.
                readpst.StandardOutput.ReadToEnd();
                readpst.WaitForExit();
                Assert.Equal(0, readpst.ExitCode);
            }
            var store = Path.Combine(output, "Sample store");
            // GetFiles lists only the top level, so the Work subfolder's files are not part of the
            // 30.
            Assert.Equal(30, Directory.GetFiles(Path.Combine(store, "Inbox")).Length);
            Assert.Single(Directory.GetFiles(Path.Combine(store, "Deleted Items")));
            var work = Directory.GetFiles(Path.Combine(store, "Inbox", "Work"));
            // The attachment is written next to its message file "1" with the message's name as a
            // prefix. The embedded message's subject is found inside that message file's text.
            Assert.Contains(work, f => Path.GetFileName(f) == "1-report.bin");
            var text = File.ReadAllText(work.Single(f => Path.GetFileName(f) == "1"));
            Assert.Contains("Subject: Quarterly report", text);
            Assert.Contains("Subject: Forwarded note", text);
        }
        finally { File.Delete(path); Directory.Delete(output, true); }
    }
}
