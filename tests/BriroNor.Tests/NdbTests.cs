/*
 * Round-trips the node database layer for both crypt methods. An NdbWriter writes two nodes, one
 * of them carrying a large data tree and a subnode. An NdbReader must find both again with
 * identical bytes and a clean header. A second test corrupts one header byte and expects a
 * reported CRC mismatch. It then feeds the reader a zero-filled file that must be refused while
 * the handle is released.
 */
using BriroNor.Core.Ndb;
using BriroNor.Core.Writer;

namespace BriroNor.Tests;

public class NdbTests
{
    [Theory]
    [InlineData(CryptMethod.Permute)]
    [InlineData(CryptMethod.None)]
    public void Nodes_and_blocks_written_by_NdbWriter_read_back(CryptMethod crypt)
    {
        var path = Path.Combine(Path.GetTempPath(), $"ndb-{Guid.NewGuid():N}.pst");
        var small = "Hello, PST"u8.ToArray();
        // 30,000 bytes of a repeating pattern (i * 7 wrapped to a byte), so a misplaced or dropped
        // block shows up in the comparison.
        var large = Enumerable.Range(0, 30_000).Select(i => (byte)(i * 7)).ToArray();
        var child = NodeData.FromBytes("subnode data"u8);
        try
        {
            using (var writer = new NdbWriter(path, crypt))
            {
                writer.AddNode(0x21, NodeData.FromBytes(small));
                var withSub = NodeData.FromBytes(large);
                withSub.AddSubnode(0x8041, child);
                // The parent id 0x122 is stored with the node and checked again on read.
                writer.AddNode(0x2224, withSub, nidParent: 0x122);
                // Finish is called inside the using block, before disposal closes the writer; it
                // is given 32 zero values here.
                writer.Finish(new uint[32]);
            }

            // Tolerant is set to false for a strict read, and the test still requires the Issues
            // list to stay empty.
            using var reader = new NdbReader(path) { Tolerant = false };
            Assert.True(reader.Header.FullCrcOk);
            Assert.Equal(PstFormat.Unicode, reader.Header.Format);
            Assert.Equal(PstFileKind.Pst, reader.Header.Kind);
            Assert.Equal(crypt, reader.Header.Crypt);

            Assert.True(reader.TryFindNode(0x21, out var first));
            Assert.Equal(small, reader.ReadDataTree(first.BidData));
            Assert.True(reader.TryFindNode(0x2224, out var second));
            Assert.Equal(0x122u, second.NidParent);
            // The data tree may come back longer than written, so only the first 30,000 bytes are
            // compared.
            Assert.Equal(large, reader.ReadDataTree(second.BidData)[..large.Length]);
            var sub = Assert.Single(reader.ReadSubnodes(second.BidSub)).Value;
            Assert.Equal("subnode data"u8.ToArray(), reader.ReadDataTree(sub.BidData));
            Assert.False(reader.TryFindNode(0x42, out _));
            // Enumeration yields just the two top-level nodes in id order; the subnode 0x8041 is
            // not among them.
            Assert.Equal(new uint[] { 0x21, 0x2224 }, reader.EnumerateNodes().Select(n => n.Nid));
            Assert.Empty(reader.Issues);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void A_damaged_header_is_reported_and_a_foreign_file_refused()
    {
        var path = Path.Combine(Path.GetTempPath(), $"ndb-{Guid.NewGuid():N}.pst");
        try
        {
            using (var writer = new NdbWriter(path)) { writer.AddNode(0x21, NodeData.FromBytes("x"u8)); writer.Finish(new uint[32]); }
            // Changing byte 40 breaks the full header CRC while the file still opens, so the
            // mismatch must be reported rather than thrown.
            using (var fs = File.OpenWrite(path)) { fs.Position = 40; fs.WriteByte(0x55); }
            using (var reader = new NdbReader(path))
            {
                Assert.False(reader.Header.FullCrcOk);
                Assert.Contains(reader.Issues, i => i.Message == "Header CRC mismatch.");
            }
            // A file of 1024 zero bytes has no valid header at all, so constructing the reader
            // must throw PstFormatException.
            File.WriteAllBytes(path, new byte[1024]);
            Assert.Throws<PstFormatException>(() => new NdbReader(path));
            // The refused file is let go at once: nothing else holds it.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }
        finally { File.Delete(path); }
    }
}
