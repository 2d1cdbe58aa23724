/*
 * Checks PstRepairer and PstConverter against a fresh sample PST from PstWriterTests. Single bytes
 * of that file are flipped to break a B-tree page, a block offset, the root offset in the header,
 * a data block or a table index. The tests then compare health reports, deep-scan recovery, item
 * counts and the resulting folder trees. Tree gives a folder layout that does not depend on order,
 * so that two files can be compared. Patch does the byte edits in place on the source file.
 */
using BriroNor.Core.Conversion;
using BriroNor.Core.Messaging;
using BriroNor.Core.Ndb;
using BriroNor.Core.Preview;
using BriroNor.Core.Recovery;

namespace BriroNor.Tests;

public class RepairTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test works on its own freshly written
    /// sample, and Dispose removes both files.
    /// </summary>
    readonly string _source = PstWriterTests.WriteSample();
    readonly string _output = Path.Combine(Path.GetTempPath(), $"repaired-{Guid.NewGuid():N}.pst");

    public void Dispose() { File.Delete(_source); File.Delete(_output); }

    /// <summary>
    /// Walks depth-first from the IPM subtree root with children sorted by name, so paths look like
    /// "/Inbox/Work". Each folder's subjects are sorted and joined with '|', so two files with the
    /// same content give equal lists whatever their storage order.
    /// </summary>
    static List<(string Path, string Subjects)> Tree(string path)
    {
        using var pst = PstFile.Open(path);
        var list = new List<(string, string)>();
        void Walk(PstFolder folder, string prefix)
        {
            foreach (var child in folder.SubFolders().OrderBy(f => f.Name))
            {
                var name = prefix + "/" + child.Name;
                list.Add((name, string.Join("|", child.Messages().Select(m => m.Subject).Order())));
                Walk(child, name);
            }
        }
        Walk(pst.GetFolder(StoreLayout.FindIpmSubtree(pst)), "");
        return list;
    }

    /// <summary>
    /// Reads one byte, then seeks back, because ReadByte moved the position forward, and writes the
    /// changed value in its place.
    /// </summary>
    void Patch(long offset, Func<byte, byte> change)
    {
        using var fs = new FileStream(_source, FileMode.Open, FileAccess.ReadWrite);
        fs.Position = offset;
        int b = fs.ReadByte();
        fs.Position = offset;
        fs.WriteByte(change((byte)b));
    }

    [Fact]
    public void A_healthy_file_is_reported_healthy_and_repairs_to_the_same_tree()
    {
        var health = PstRepairer.Analyze(_source);
        Assert.True(health.IsHealthy, string.Join("; ", health.Problems));
        // 302 items are the 300 inbox messages, the full message in Work and the one in Deleted
        // Items; the embedded message is not counted.
        Assert.Equal(302, health.Items);

        var result = PstRepairer.Repair(_source, _output);
        Assert.False(result.UsedDeepScan);
        Assert.Equal(302, result.Conversion.Items);
        Assert.Equal(Tree(_source), Tree(_output));
        Assert.True(PstRepairer.Analyze(_output).IsHealthy);
    }

    [Theory]
    [InlineData("page CRC mismatch")]
    [InlineData("block offset")]
    [InlineData("root offset")]
    public void A_damaged_btree_is_found_and_the_deep_scan_recovers_every_item(string damage)
    {
        using (var ndb = new NdbReader(_source))
        {
            // The level check means the BBT root has children, so the sample is big enough for a
            // multi-level tree. Entry(1) picks the second child page.
            var root = ndb.ReadBTPage(ndb.Header.BbtRoot, PageType.BBT);
            Assert.True(root.Level > 0);
            var leaf = ndb.ChildRef(root.Entry(1));
            // The top bit set on the offset of the NBT root in the header, or of a node's data
            // block in a leaf, gives an offset of 2^63 or more.
            if (damage == "page CRC mismatch") Patch((long)leaf.Ib + 30, b => (byte)~b);
            else if (damage == "root offset") Patch(231, b => (byte)(b | 0x80));
            else
            {
                var page = ndb.ReadBTPage(leaf, PageType.BBT);
                while (page.Level > 0) page = ndb.ReadBTPage(leaf = ndb.ChildRef(page.Entry(0)), PageType.BBT);
                var data = ndb.EnumerateNodes().Select(n => n.BidData).ToHashSet();
                // Picks the first leaf entry whose block is some node's data block, so the bad
                // offset hides a block that a real item needs.
                int entry = Enumerable.Range(0, page.Count).First(i => data.Contains(ndb.ParseBbtEntry(page.Entry(i)).Bid));
                Patch((long)leaf.Ib + entry * page.EntrySize + 15, b => (byte)(b | 0x80));
            }
        }

        var health = PstRepairer.Analyze(_source);
        Assert.False(health.IsHealthy);
        // A flipped byte inside a page, including one inside a leaf entry, shows up as a page CRC
        // mismatch. The header root offset with its top bit set shows up as a position past the
        // end of the file.
        Assert.Contains(health.Problems, p => p.Contains(damage == "root offset" ? "beyond end of file" : "page CRC mismatch"));

        using (var preview = PreviewSession.OpenForRepair(_source))
        {
            Assert.True(preview.RepairSource!.UsedDeepScan);
            var ndb = preview.RepairSource.File.Ndb;
            // Checks that every block the deep scan found can be looked up again by its bid and
            // gives back the same entry.
            Assert.All(ndb.EnumerateBlocks(), b => Assert.True(ndb.TryFindBlock(b.Bid, out var found) && found == b));
            var inbox = preview.RootFolder.Children.Single(f => f.Name == "Inbox");
            Assert.Equal(300, inbox.ItemCount);
            var items = preview.GetItems(inbox.Nid);
            Assert.Equal("Message 7", preview.GetDetail(items.Single(i => i.Subject == "Message 7").Nid).Subject);
        }

        var result = PstRepairer.Repair(_source, _output);
        Assert.Equal(302, result.Conversion.Items);
        Assert.Equal(0, result.Conversion.FailedItems);
        Assert.True(PstRepairer.Analyze(_output).IsHealthy);
        Assert.Equal(new[] { "/Deleted Items", "/Inbox", "/Inbox/Work" }, Tree(_output).Select(t => t.Path));
    }

    [Fact]
    public void A_damaged_data_block_costs_only_its_item()
    {
        uint workNid;
        using (var pst = PstFile.Open(_source))
        {
            var inbox = pst.GetFolder(StoreLayout.FindIpmSubtree(pst)).SubFolders().Single(f => f.Name == "Inbox");
            var messages = inbox.Messages();
            var victim = messages.Single(m => m.Subject == "Message 5");
            var garbled = messages.Single(m => m.Subject == "Message 6");
            // The victim's data block is located here so that its heap signature can be flipped
            // before the file is read again.
            Assert.True(pst.Ndb.TryFindBlock(victim.Node.BidData, out var block));
            // Byte 2 of a heap is its signature 0xEC.
            Patch((long)block.Ib + 2, b => (byte)~b);
            // Work's contents table gets a row index whose key size and entry size are 0. The
            // file's permute encoding maps each byte alone, so a 0 is written as the stored form of
            // any 0.
            var work = inbox.SubFolders().Single();
            Assert.True(pst.Ndb.TryFindNode(work.ContentsTableNid, out var table));
            Assert.True(pst.Ndb.TryFindBlock(table.BidData, out block));
            var plain = pst.Ndb.ReadBlock(block);
            var stored = new byte[plain.Length];
            pst.Ndb.ReadExact((long)block.Ib, stored);
            // bth is where the four-byte pattern starts in the decoded block, and the key size and
            // entry size are the two bytes after it. The same offset is used on the stored bytes,
            // because the encoding keeps positions unchanged.
            int bth = plain.AsSpan().IndexOf(new byte[] { 0xB5, 4, 4, 0 });
            // Array.IndexOf finds the first 0 in the decoded block, and the stored byte at that
            // position is the encoded form of 0.
            byte zero = stored[Array.IndexOf(plain, (byte)0)];
            Patch((long)block.Ib + bth + 1, _ => zero);
            Patch((long)block.Ib + bth + 2, _ => zero);
            workNid = work.Nid;
            // Message 6 keeps its structure; only a letter of its subject is garbled.
            Assert.True(pst.Ndb.TryFindBlock(garbled.Node.BidData, out block));
            // The offset of the UTF-16 subject text is found in the decoded block and then flipped
            // at the same place in the stored block.
            int at = pst.Ndb.ReadBlock(block).AsSpan().IndexOf(System.Text.Encoding.Unicode.GetBytes("Message 6"));
            Patch((long)block.Ib + at, b => (byte)~b);
        }

        // The folder with the damaged table lists nothing in a preview, and repair still copies its item.
        using (var preview = PreviewSession.OpenForConversion(_source))
            Assert.Empty(preview.GetItems(workNid));
        var health = PstRepairer.Analyze(_source);
        Assert.False(health.IsHealthy);
        // Forcing DeepScan skips the choice of mode inside Repair; the using disposes the prepared
        // source after the copy.
        using var source = PstRepairer.Prepare(_source, new RepairOptions { Mode = RepairMode.DeepScan });
        Assert.True(source.UsedDeepScan);
        var result = PstRepairer.Repair(source, _output);
        Assert.Equal(1, result.Conversion.FailedItems);
        // 301 is 302 minus the one failed item, Message 5, whose block is bad. The one partial
        // item is counted apart from these.
        Assert.Equal(301, result.Conversion.Items);
        Assert.Equal(1, result.Conversion.PartialItems);
        Assert.Contains(result.Conversion.Warnings, w => w.Contains("'Inbox'") && w.Contains("CRC mismatch"));
        var tree = Tree(_output);
        var inboxCopy = tree.Single(f => f.Path == "/Inbox");
        // 299 is the 300 inbox messages minus Message 5. Message 6 is still copied, with its
        // garbled subject.
        Assert.Equal(299, inboxCopy.Subjects.Split('|').Length);
        Assert.DoesNotContain("Message 5", inboxCopy.Subjects.Split('|'));
        Assert.Equal("Quarterly report", tree.Single(f => f.Path == "/Inbox/Work").Subjects);
    }

    [Fact]
    public void Conversion_options_change_the_result_as_named()
    {
        using var pst = PstFile.Open(_source);
        var result = PstConverter.Convert(pst, _output, new ConversionOptions
        {
            DisplayName = "Copy", MaxItemsPerFolder = 10, FolderFilter = path => path != "Inbox/Work", Encode = false,
        }, null, default);
        // The filter drops Inbox/Work along with its message. The limit keeps 10 of Inbox's 300
        // and skips 290, and the 1 in Deleted Items is under the limit.
        Assert.Equal(10 + 1, result.Items);
        Assert.Equal(290, result.SkippedByLimit);

        using var copy = PstFile.Open(_output);
        Assert.Equal("Copy", copy.DisplayName);
        // With Encode = false, the copy's header reports no encryption.
        Assert.Equal(CryptMethod.None, copy.Header.Crypt);
        var tree = Tree(_output);
        Assert.Equal(new[] { "/Deleted Items", "/Inbox" }, tree.Select(t => t.Path));
        // The paths are sorted, so tree[1] is "/Inbox".
        Assert.Equal(10, tree[1].Subjects.Split('|').Length);
    }
}
