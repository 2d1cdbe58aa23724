using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.Core.Preview;

namespace BriroNor.UI.ViewModels;

/// <summary>
/// Folder-tree + message-list + reading-pane view over a mounted
/// profile/container.
/// </summary>
public sealed partial class PreviewViewModel : ObservableObject
{
    private const int MaxListedItems = 5000; // responsiveness cap per folder

    public ObservableCollection<FolderVm> Folders { get; } = [];
    public ObservableCollection<ItemVm> Items { get; } = [];

    private IPreviewSource? _source;
    // Bumped by every folder selection, a repeated one too, so only the newest listing is shown.
    private int _listing;

    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private FolderVm? _selectedFolder;
    [ObservableProperty] private string _itemsHeader = "";
    [ObservableProperty] private ItemVm? _selectedItem;

    [ObservableProperty] private bool _hasDetail;
    [ObservableProperty] private string _detailSubject = "";
    [ObservableProperty] private string _detailFrom = "";
    [ObservableProperty] private string _detailTo = "";
    [ObservableProperty] private string _detailCc = "";
    [ObservableProperty] private string _detailDate = "";
    [ObservableProperty] private string _detailBody = "";
    [ObservableProperty] private string _detailAttachments = "";

    /// <summary>Shows <paramref name="source"/>.</summary>
    public void Show(IPreviewSource source)
    {
        // Clear runs first so a previous source's folders, items and detail are never mixed with
        // the new one.
        Clear();
        _source = source;

        var root = source.RootFolder;
        var rootNode = FolderVm.From(root);
        Folders.Add(rootNode);

        // CountFolders includes the node it starts from, so a container with 3 subfolders gives 4
        // - 1 = 3.
        var folderCount = CountFolders(root) - 1; // exclude the root container
        Summary = $"{Format.Plural(folderCount, "folder")} · {Format.Plural(root.TotalItemCount, "item")}";

        // Land on the Inbox when there is one, the first non-empty folder otherwise.
        var target = rootNode.SelfAndDescendants()
            .Where(f => f.ItemCount > 0)
            .FirstOrDefault(f => f.Name.Contains("Inbox", StringComparison.OrdinalIgnoreCase))
            ?? rootNode.SelfAndDescendants().FirstOrDefault(f => f.ItemCount > 0)
            ?? rootNode;
        // Setting the selection triggers OnSelectedFolderChanged, which starts listing.
        SelectedFolder = target;
    }

    /// <summary>Drops the current source and everything shown for it.</summary>
    public void Clear()
    {
        _source = null;
        Folders.Clear();
        Items.Clear();
        HasDetail = false;
        Summary = ItemsHeader = "";
    }

    private static int CountFolders(PreviewFolder f) => 1 + f.Children.Sum(CountFolders);

    // ------------------------------------------------- listing (OFF the UI thread)

    partial void OnSelectedFolderChanged(FolderVm? value)
    {
        _listing++;
        Items.Clear();
        HasDetail = false;
        if (value is null || _source is null)
        {
            return;
        }

        ItemsHeader = value.Name + " · loading…";
        // Fire-and-forget; the call is not awaited, so LoadItemsAsync reports failures through
        // ItemsHeader.
        _ = LoadItemsAsync(_source, value.Nid, value.Name, _listing);
    }

    private async Task LoadItemsAsync(IPreviewSource source, uint folderId, string name, int listing)
    {
        try
        {
            // GetItems runs on the thread pool so large folders don't block the UI; Items is only
            // touched after the await.
            var items = await Task.Run(() => source.GetItems(folderId, MaxListedItems));
            // Re-checked after the await because a newer folder selection or another Show/Clear
            // may have happened while GetItems ran; stale results must not be added to Items.
            if (listing != _listing || _source != source)
            {
                return; // the user moved on while we were reading
            }
            foreach (var item in items)
            {
                Items.Add(ItemVm.Create(item));
            }
            ItemsHeader = items.Count == 0
                ? $"{name} · empty"
                : $"{name} · {Format.Plural(items.Count, "item")}" +
                  (items.Count >= MaxListedItems ? $" (first {MaxListedItems:N0} shown)" : "");
        }
        catch (Exception ex)
        {
            if (listing == _listing && _source == source)
                ItemsHeader = $"{name} · could not be listed ({ex.Message})";
        }
    }

    // --------------------------------------------------------- reading pane

    partial void OnSelectedItemChanged(ItemVm? value)
    {
        if (value is null || _source is null)
        {
            HasDetail = false;
            return;
        }
        _ = LoadDetailAsync(_source, value.Nid);
    }

    private async Task LoadDetailAsync(IPreviewSource source, uint itemId)
    {
        try
        {
            var detail = await Task.Run(() => source.GetDetail(itemId));
            // Same staleness guard as listing: only the item still selected in the same source
            // gets its detail shown.
            if (SelectedItem?.Nid != itemId || _source != source)
            {
                return;
            }
            var subject = string.IsNullOrWhiteSpace(detail.Subject) ? "(no subject)" : detail.Subject;
            DetailSubject = subject;
            DetailFrom = detail.From;
            DetailTo = detail.To;
            DetailCc = detail.Cc;
            // A missing date yields an empty string rather than a placeholder.
            DetailDate = detail.Date?.ToLocalTime().ToString("dddd, dd MMMM yyyy HH:mm") ?? "";
            DetailBody = string.IsNullOrWhiteSpace(detail.Body) ? "(this item has no text body)" : detail.Body;
            DetailAttachments = string.Join(
                "    ",
                detail.Attachments.Select(a =>
                    a.Size > 0 ? $"{a.FileName} ({Format.Size(a.Size)})" : a.FileName));
        }
        catch (Exception ex)
        {
            // A stale failure is dropped like a stale result.
            if (SelectedItem?.Nid != itemId || _source != source)
            {
                return;
            }
            DetailSubject = "This item could not be previewed";
            DetailBody = ex.Message;
            // Clears the fields left from the previously shown item.
            DetailFrom = DetailTo = DetailCc = DetailDate = DetailAttachments = "";
        }
        // Set on both success and failure, so the pane shows either the message or the error text;
        // a stale result or failure returns before reaching this.
        HasDetail = true;
    }
}
