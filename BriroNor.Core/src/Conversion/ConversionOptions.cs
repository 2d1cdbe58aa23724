namespace BriroNor.Core.Conversion;

/// <summary>User-selectable behavior.</summary>
public sealed class ConversionOptions
{
    /// <summary>Display name for the OST root.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Cap on items copied per folder. Null = unlimited. This is how
    /// <see cref="Licensing.LicenseStatus.DemoItemsPerFolder"/> is applied.</summary>
    public int? MaxItemsPerFolder { get; set; }

    /// <summary>Hidden associated items (rules, views).</summary>
    public bool IncludeAssociatedItems { get; set; }

    /// <summary>
    /// Folders for which this returns false are skipped.
    /// </summary>
    public Func<string, bool>? FolderFilter { get; set; }

    public bool UseNodeIndex { get; set; }

    public IReadOnlyCollection<uint>? RecoveredDeletedItems { get; set; }

    /// <summary>
    /// True by default.
    /// </summary>
    public bool Encode { get; set; } = true;
}

/// <summary>
/// ItemsFailed and BytesWritten are running totals for the whole conversion, reported in each
/// progress update.
/// </summary>
public readonly record struct ConversionProgress(
    string Stage,
    string? Folder,
    long ItemsDone,
    long ItemsTotal,
    long ItemsFailed,
    long BytesWritten);

/// <summary>Everything the GUI needs for the summary line.</summary>
public sealed class ConversionResult
{
    public string OutputPath { get; init; } = "";
    public int Folders { get; set; }
    public long Items { get; set; }
    public long Attachments { get; set; }
    public long FailedItems { get; set; }
    /// <summary>
    /// These items were left out because MaxItemsPerFolder was reached, which is how the demo limit
    /// shows up in the result.
    /// </summary>
    public long SkippedByLimit { get; set; }
    /// <summary>Items whose parent folder was missing from the PST structure tree.</summary>
    public long OrphanItems { get; set; }
    /// <summary>PST folders that lost their place in the structure tree.</summary>
    public int OrphanFolders { get; set; }
    /// <summary>Items recovered from the PST's deleted data.</summary>
    public long DeletedItemsRecovered { get; set; }
    public long DamagedAttachments { get; set; }
    public long PartialItems { get; set; }
    public List<string> Warnings { get; } = [];
    public TimeSpan Elapsed { get; set; }
}
