using System.Threading;

namespace BriroNor.Core.Preview;

/// <summary>
/// Read-only enumeration of one container, for review and selection before conversion.
/// </summary>
public interface IPreviewSource
{
    /// <summary>
    /// This is the starting point for browsing, and preview never writes to the container.
    /// </summary>
    PreviewFolder RootFolder { get; }

    /// <summary>Items in one folder, capped at <paramref name="max"/>.</summary>
    List<PreviewItem> GetItems(uint folderId, int max = 5000, CancellationToken ct = default);

    /// <summary>Full message detail.</summary>
    PreviewDetail GetDetail(uint itemId);
}
