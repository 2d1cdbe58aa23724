/*
 * Builds a tree of folder view models from a preview folder tree. Each folder's id, name and item
 * count are copied, and an icon key is chosen from the folder's container class or, failing that,
 * from words in its name. The key is turned into geometry through BrandTheme only when IconData is
 * read.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.Core.Preview;

namespace BriroNor.UI.ViewModels;

public sealed class FolderVm : ObservableObject
{
    public uint Nid { get; init; }
    public string Name { get; init; } = "";
    public string Icon { get; init; } = "Folder";
    public Geometry IconData => BrandTheme.Icon(Icon);
    public int ItemCount { get; init; }
    /// <summary>
    /// "N0" adds group separators and no decimals, so 1234 shows as "1,234" in an English culture;
    /// a count of zero or below gives an empty string, so no badge text appears.
    /// </summary>
    public string CountText => ItemCount > 0 ? ItemCount.ToString("N0") : "";
    public ObservableCollection<FolderVm> Children { get; } = new();

    /// <summary>
    /// Calls itself for each child, so the view model tree has the same shape and depth as the
    /// preview tree.
    /// </summary>
    public static FolderVm From(PreviewFolder f)
    {
        var vm = new FolderVm
        {
            Nid = f.Nid,
            Name = f.Name,
            ItemCount = f.ItemCount,
            Icon = IconFor(f.ContainerClass, f.Name)
        };
        foreach (var c in f.Children)
            vm.Children.Add(From(c));
        return vm;
    }

    /// <summary>This folder and every folder below it, depth first.</summary>
    public IEnumerable<FolderVm> SelfAndDescendants() =>
        Children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);

    /// <summary>
    /// Container class prefixes are checked first, so a calendar folder named "Inbox" still gets
    /// "Calendar". Name words are then checked in order and the first match wins: "Sent Archive"
    /// gets "Sent" because Sent is tested before Archive.
    /// </summary>
    private static string IconFor(string? cls, string name)
    {
        bool Has(string word) => name.Contains(word, StringComparison.OrdinalIgnoreCase);
        // A missing class becomes empty, so none of the prefix checks match and only the name
        // rules apply.
        cls ??= "";
        if (cls.StartsWith("IPF.Appointment")) return "Calendar";
        if (cls.StartsWith("IPF.Contact")) return "Contact";
        if (cls.StartsWith("IPF.Task")) return "Task";
        if (cls.StartsWith("IPF.StickyNote")) return "Note";
        if (cls.StartsWith("IPF.Journal")) return "Journal";
        if (Has("Inbox")) return "Inbox";
        if (Has("Outbox")) return "Outbox";
        if (Has("Sent")) return "Sent";
        if (Has("Draft")) return "Drafts";
        if (Has("Junk") || Has("Spam")) return "Junk";
        if (Has("Deleted") || Has("Trash")) return "Deleted";
        if (Has("Archive")) return "Store";
        return "Folder";
    }
}
