namespace BriroNor.Core.Ndb;

/// <summary>Leaf entry of the node B-tree.</summary>
public readonly record struct NbtEntry(uint Nid, ulong BidData, ulong BidSub, uint NidParent);

/// <summary>Leaf entry of the block B-tree.</summary>
public readonly record struct BbtEntry(ulong Bid, ulong Ib, ushort Cb, ushort RefCount);

/// <summary>Entry of a node's subnode tree.</summary>
public readonly record struct SubnodeEntry(uint Nid, ulong BidData, ulong BidSub);

/// <summary>A structural problem found at a file offset.</summary>
public readonly record struct NdbIssue(long Offset, string Message);

/// <summary>A block or page reference: its BID and its file offset (MS-PST 2.2.2.4).</summary>
public readonly record struct BRef(ulong Bid, ulong Ib);
