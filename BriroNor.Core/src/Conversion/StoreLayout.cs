using BriroNor.Core.Messaging;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Conversion;

/// <summary>
/// Locate the special store folders — IPM_SUBTREE and Deleted Items.
///
/// The store property block is asked first: the well-known slot names the
/// folder's nid, which is used when that nid resolves in the NBT. Folder names
/// are only the fallback, for files whose block gives no usable answer.
/// </summary>
public static class StoreLayout
{
    /// <summary>
    /// Current display name of a folder, or a label built from its nid when the
    /// name cannot be read.
    /// </summary>
    public static string SafeName(PstFolder f)
    {
        // Only a format error is absorbed here; any other exception from reading the name still
        // propagates to the caller.
        try { return f.Name; } catch (PstFormatException) { return $"Folder 0x{f.Nid:X}"; }
    }

    /// <summary>
    /// Find IPM_SUBTREE by its advertised slot, then by name, then by the
    /// well-known nids.
    /// </summary>
    public static uint FindIpmSubtree(PstFile src)
    {
        // 1. The store block's slot, when the nid it names is present in the NBT.
        uint fromStore = 0;
        // A format error while reading the store block is treated the same as an empty slot, so
        // the name fallback still runs.
        try { fromStore = src.StoreFolderNid(PropIds.IpmSubtreeEntryId); }
        catch (PstFormatException) { }
        // A nid that the NBT does not hold is ignored, so a stale slot cannot send callers to a
        // missing node.
        if (fromStore != 0 && src.Ndb.TryFindNode(fromStore, out _)) return fromStore;

        // Starting at -1 lets a matching folder with zero child folders still be chosen.
        uint best = 0; int bestChildren = -1;
        // 2. Name fallback: each folder with a matching name is examined, and
        //    the one with the most child folders wins.
        foreach (var e in src.Ndb.EnumerateNodes())
        {
            // Search folders and other node types are skipped even when their names match.
            if (Nid.TypeOf(e.Nid) != NidType.NormalFolder) continue;
            string name = SafeName(src.GetFolder(e.Nid));
            bool named = name == "Top of Personal Folders"   // current Outlook root
                || name == "IPM_SUBTREE"                     // raw MAPI name
                || name == "Top of Information Store";       // legacy name
            if (!named) continue;
            // A folder absent from the parent map counts as having no children rather than
            // failing.
            int children = src.ChildrenByParent.TryGetValue(e.Nid, out var ch)
                ? ch.Count(k => Nid.TypeOf(k) == NidType.NormalFolder) : 0;
            // Strict greater-than keeps the first folder met when two candidates tie on child
            // count.
            if (children > bestChildren) { best = e.Nid; bestChildren = children; }
        }
        // A zero result means no folder matched by name, so the fixed nids are tried next.
        if (best != 0) return best;

        // The fixed nid 0x122 is returned without checking the NBT, so the result is never zero.
        if (src.Ndb.TryFindNode(0x8022, out _)) return 0x8022;
        return 0x122;
    }

    /// <summary>
    /// PR_IPM_WASTEBASKET_ENTRYID, then the first direct child of the subtree
    /// whose name is any language's Deleted Items.
    /// </summary>
    public static uint FindWastebasket(PstFile src, uint subtree)
    {
        // 1. The store block's slot, when the nid it names is present in the NBT.
        uint fromStore = 0;
        // As in FindIpmSubtree, a format error here only moves the search on to the name scans.
        try { fromStore = src.StoreFolderNid(PropIds.IpmWastebasketEntryId); }
        catch (PstFormatException) { }
        if (fromStore != 0 && src.Ndb.TryFindNode(fromStore, out _)) return fromStore;

        // 2. Name scan over the subtree's children as the parent map records them.
        if (src.ChildrenByParent.TryGetValue(subtree, out var kids))
            foreach (uint k in kids)
                if (Nid.TypeOf(k) == NidType.NormalFolder
                    && DeletedItemsNames.Contains(SafeName(src.GetFolder(k))))
                    return k;

        // 3. Name scan over the subtree folder's own sub-folder listing.
        try
        {
            // This second scan covers files whose parent map lacks the subtree's children but
            // whose folder still lists them.
            foreach (var k in src.GetFolder(subtree).SubFolders())
                if (DeletedItemsNames.Contains(SafeName(k))) return k.Nid;
        }
        catch (PstFormatException) { }

        // Zero means no Deleted Items folder was found, and callers must handle that case.
        return 0;
    }

    /// <summary>
    /// Display names of Deleted Items in the languages recognised here,
    /// compared without regard to case.
    /// </summary>
    public static readonly HashSet<string> DeletedItemsNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Deleted Items",
            "Trash",
            "Gelöschte Elemente",
            "Éléments supprimés",
            "Elementos eliminados",
            "Elementos excluídos",
            "Itens Excluídos",
            "Posta eliminata",
            "Verwijderde items",
            "Borttaget",
            "Slettede elementer",
            "Poistetut",
            "Usunięte elementy",
            "Odstraněná pošta",
            "Törölt elemek",
            "Удаленные",
            "Видалені",
            "Silinmiş Öğeler",
            "已删除邮件",
            "已刪除的郵件",
            "削除済みアイテム",
            "지운 편지함",
            "Item Terhapus",
            "Mục đã Xóa",
            "รายการที่ถูกลบ",
        };
}
