/*
 * Plain data carriers for browsing a mailbox before conversion: a folder tree with item counts,
 * summary rows for items, one item's full detail, and its attachment list. Folders nest through
 * Children, and counts roll up through TotalItemCount.
 */
namespace BriroNor.Core.Preview;

public sealed class PreviewFolder
{
    public required uint Nid { get; init; }
    public string Name { get; init; } = "";
    public string? ContainerClass { get; init; }
    public int ItemCount { get; init; }
    public List<PreviewFolder> Children { get; } = [];
    /// <summary>
    /// Adds the folder's own ItemCount to each child's recursive total, and recomputes it on every
    /// access. For example, 3 own items plus children holding 2 and 5 gives 10.
    /// </summary>
    public int TotalItemCount => ItemCount + Children.Sum(c => c.TotalItemCount);
}

public sealed class PreviewItem
{
    public uint Nid { get; init; }
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public DateTime? Date { get; init; }
    /// <summary>
    /// Items default to the ordinary message class "IPM.Note" unless the reader sets another.
    /// </summary>
    public string MessageClass { get; init; } = "IPM.Note";
    public long Size { get; init; }
    public bool HasAttachments { get; init; }
    public bool IsRead { get; init; }
}

public sealed class PreviewDetail
{
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Cc { get; init; } = "";
    public DateTime? Date { get; init; }
    public string Body { get; init; } = "";
    public string MessageClass { get; init; } = "";
    public List<PreviewAttachment> Attachments { get; } = [];
}

public sealed class PreviewAttachment
{
    public string FileName { get; init; } = "";
    public long Size { get; init; }
    public bool IsEmbeddedMessage { get; init; }
}
