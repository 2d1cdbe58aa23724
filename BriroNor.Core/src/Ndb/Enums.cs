namespace BriroNor.Core.Ndb;

/// <summary>pbCryptMethod.</summary>
public enum CryptMethod : byte
{
    None = 0x00,
    Permute = 0x01,
    Cyclic = 0x02,
    /// <summary>
    /// Unlike the three values above it, this one is not a small sequential number, so it is
    /// matched by its exact code.
    /// </summary>
    WindowsInformationProtection = 0x10,
}

/// <summary>ptype values for block trailers and the block btree.</summary>
public enum PageType : byte
{
    /// <summary>
    /// These are the byte values stored in page and block trailers and must match the file exactly.
    /// </summary>
    BBT = 0x80,
    NBT = 0x81,
    FMap = 0x82,
    PMap = 0x83,
    AMap = 0x84,
    FPMap = 0x85,
    DList = 0x86,
}

/// <summary>nidType, the low five bits of an NID (MS-PST 2.2.2.1).</summary>
public enum NidType : byte
{
    /// <summary>
    /// Values fit in five bits, so NormalFolder 0x02 is the low bits of a nid such as 0x122.
    /// </summary>
    Hid = 0x00,
    Internal = 0x01,
    NormalFolder = 0x02,
    SearchFolder = 0x03,
    NormalMessage = 0x04,
    Attachment = 0x05,
    SearchUpdateQueue = 0x06,
    SearchCriteriaObject = 0x07,
    AssocMessage = 0x08,
    ContentsTableIndex = 0x0A,
    ReceiveFolderTable = 0x0B,
    OutgoingQueueTable = 0x0C,
    HierarchyTable = 0x0D,
    ContentsTable = 0x0E,
    AssocContentsTable = 0x0F,
    SearchContentsTable = 0x10,
    AttachmentTable = 0x11,
    RecipientTable = 0x12,
    SearchTableIndex = 0x13,
    Ltp = 0x1F,
}

/// <summary>Container flavour.</summary>
public enum PstFileKind
{
    Pst,
    Ost,
    Pab,
}

/// <summary>Container format.</summary>
public enum PstFormat
{
    Ansi,
    Unicode,
    Unicode4K,
}
