namespace BriroNor.Core.Ndb;

/// <summary>Node ids: the low five bits are the <see cref="NidType"/>, the rest the index.</summary>
public static class Nid
{
    public static NidType TypeOf(uint nid) => (NidType)(nid & 0x1F);

    public static uint WithType(uint nid, NidType type) => (nid & ~0x1Fu) | (uint)type;

    public static uint Make(NidType type, uint index) => (index << 5) | (uint)type;
}
