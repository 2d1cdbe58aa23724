/*
 * Builds small mailboxes on disk and opens them through the mail readers. The inputs are an mbox
 * profile with a nested .sbd folder, a tree of EML and EMLX files, and a junk file. The EML tree
 * is also exported to PST and read back through the store layout. Every message comes from one
 * helper that writes full RFC 822 text with a fresh Message-ID, so no two test mails share an id.
 */
using BriroNor.Core.Conversion;
using BriroNor.Core.Messaging;
using BriroNor.Mail;
using BriroNor.Mail.Eml;
using BriroNor.Mail.Mbox;

namespace BriroNor.Tests;

public class MailTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("mail").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static string Mail(string subject, string from = "ann@example.com") =>
        $"From: Ann <{from}>\r\nTo: Bob <bob@example.com>\r\nSubject: {subject}\r\nDate: Tue, 3 Mar 2026 10:00:00 +0000\r\n" +
        $"Message-ID: <{Guid.NewGuid():N}@example.com>\r\nContent-Type: text/plain\r\n\r\nBody of {subject}\r\n";

    string Write(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Mbox_files_and_Thunderbird_folders_open_with_their_messages()
    {
        // Three messages in one mbox file, each opened by its own "From " separator line;
        // Inbox.sbd holds the subfolders of Inbox, and the .msf file beside it must not be taken
        // for a mailbox.
        var inbox = Write("Profile/Inbox", string.Concat(Enumerable.Range(1, 3).Select(i => "From ann@example.com Tue Mar  3 10:00:00 2026\n" + Mail($"Inbox {i}"))));
        Write("Profile/Inbox.sbd/Projects", "From ann@example.com Tue Mar  3 10:00:00 2026\n" + Mail("Project mail"));
        Write("Profile/Inbox.msf", "// index");
        Assert.True(MboxSource.LooksLikeMbox(inbox));
        Assert.False(MboxSource.LooksLikeMbox(Path.Combine(_dir, "Profile/Inbox.msf")));

        using var source = MboxSource.Open([Path.Combine(_dir, "Profile")]);
        // The profile directory becomes the root, so Inbox is its only child; the Projects mbox
        // under Inbox.sbd appears as Inbox's subfolder.
        var folder = Assert.Single(source.RootFolder.Children);
        Assert.Equal("Inbox", folder.Name);
        Assert.Equal(3, folder.ItemCount);
        Assert.Equal("Projects", Assert.Single(folder.Children).Name);
        var item = source.GetItems(folder.Nid).Single(i => i.Subject == "Inbox 2");
        Assert.Contains("Body of Inbox 2", source.GetDetail(item.Nid).Body);
    }

    [Fact]
    public void An_EML_tree_with_an_emlx_opens_and_exports_to_a_PST_that_reads_back()
    {
        Write("Mail/Inbox/one.eml", Mail("First"));
        var emlx = Mail("Apple mail");
        // The EMLX body is prefixed with its UTF-8 byte count and followed by a plist of flags;
        // the IsRead check below expects this message to come through as read.
        Write("Mail/Inbox/two.emlx", $"{System.Text.Encoding.UTF8.GetByteCount(emlx)}\n{emlx}<?xml version=\"1.0\"?><plist><dict><key>flags</key><integer>1</integer></dict></plist>");
        Write("Mail/Inbox/Work/three.eml", Mail("Third"));
        Write("Mail/Trash/old.eml", Mail("Old"));
        // A plain text file in the tree is not mail and must be left out of the folder counts.
        Write("Mail/notes.txt", "shopping list");
        Assert.False(EmlSource.IsEmlFile(Path.Combine(_dir, "Mail/notes.txt")));

        using var source = MailSources.Open([Path.Combine(_dir, "Mail")]);
        // The Mail directory itself is the root, so Inbox and Trash become the top level; Work
        // stays under Inbox and does not add to Inbox's two items.
        Assert.Equal(new[] { "Inbox", "Trash" }, source.RootFolder.Children.Select(f => f.Name).Order());
        var inbox = source.RootFolder.Children.Single(f => f.Name == "Inbox");
        Assert.Equal(2, inbox.ItemCount);
        Assert.Contains(source.GetItems(inbox.Nid), i => i.Subject == "Apple mail" && i.IsRead);

        var output = Path.Combine(_dir, "out.pst");
        // With one item allowed per folder, Inbox keeps one of its two messages, and Work and
        // Trash keep their single one: 3 written, 1 skipped.
        var result = PstExporter.Export((IPstSource)source, output, new MailExportOptions { MaxItemsPerFolder = 1 });
        Assert.Equal(1, result.SkippedByLimit);
        Assert.Equal(3, result.Items);

        using var pst = PstFile.Open(output);
        uint subtree = StoreLayout.FindIpmSubtree(pst);
        var top = pst.GetFolder(subtree).SubFolders();
        // Trash is written as Deleted Items and is reached again through the wastebasket lookup.
        Assert.Equal(new[] { "Deleted Items", "Inbox" }, top.Select(f => f.Name).Order());
        Assert.Equal("Old", Assert.Single(pst.GetFolder(StoreLayout.FindWastebasket(pst, subtree)).Messages()).Subject);
        var pstInbox = top.Single(f => f.Name == "Inbox");
        // The table opened at node 0x62B must hold exactly one row, whose row id is the node id of
        // the PST Inbox.
        Assert.Equal(pstInbox.Nid, Assert.Single(BriroNor.Core.Ltp.TableContext.Open(pst.Ndb, 0x62B).ReadRows()).RowId);
        var third = Assert.Single(Assert.Single(pstInbox.SubFolders()).Messages());
        Assert.Equal("Third", third.Subject);
        Assert.Equal("Bob", Assert.Single(third.Recipients()).GetString(PropIds.DisplayName));
    }

    [Fact]
    public void A_file_that_is_no_mail_gives_a_warning_not_a_crash()
    {
        // The file has no recognisable mail content; opening must give an empty root plus a
        // warning instead of throwing.
        var junk = Write("junk.bin", "\u0001\u0002 not a mailbox");
        using var source = MailSources.Open([junk]);
        Assert.Equal(0, source.RootFolder.TotalItemCount);
        Assert.NotEmpty(source.Warnings);
    }
}
