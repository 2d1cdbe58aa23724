/*
 * Compares byte arrays by unsigned bytes in order, so a shorter prefix sorts first; null compares
 * as empty.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Writer;

/// <summary>Orders byte arrays in raw bytewise order.</summary>
internal sealed class ByteArrayComparer : IComparer<byte[]>
{
    public static readonly ByteArrayComparer Instance = new();

    public int Compare(byte[]? x, byte[]? y) => x.AsSpan().SequenceCompareTo(y);
}
