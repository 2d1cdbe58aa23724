namespace BriroNor.Core.Recovery;

/// <summary>
/// What a repair does with a container that is not healthy.
/// </summary>
public enum RepairMode
{
    /// <summary>
    /// The numbering follows declaration order, so inserting a member shifts every stored integer
    /// value.
    /// </summary>
    Auto,

    DeepScan,
}
