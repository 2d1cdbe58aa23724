/*
 * Copies a source PST or OST into a new file through PstWriter. Convert creates the writer and
 * runs one Job; on any exception it disposes the writer, deletes the partial output and rethrows.
 * Job.Run first counts items for progress, then copies the wastebasket and the folders under
 * IPM_SUBTREE, and optionally orphaned nodes and recovered deleted items into folders of their
 * own. CopyFolder recurses through SubFolders and CopyContents, and CopyItem builds each message
 * with ReadMessage and Copy before handing it to the writer. The _copiedFolders and _copiedItems
 * sets that these steps share keep anything from being copied twice and decide what counts as
 * orphaned.
 */
using System.Diagnostics;
using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Ndb;
using BriroNor.Core.Writer;

namespace BriroNor.Core.Conversion;

/// <summary>
/// Copies a PST or OST store into a new, clean PST: the folder tree below IPM_SUBTREE with each
/// folder's and message's properties, recipients, attachments and embedded messages. One
/// damaged message or attachment costs only itself.
/// </summary>
public static class PstConverter
{
    /// <summary>
    /// Parent ids passed to writer.CreateFolder for the output's top folders. FirstNamedId is the
    /// lowest property id that Copy treats as named and maps through the source's name table.
    /// </summary>
    const uint IpmSubtree = 0x8022;
    const uint DeletedItems = 0x8062;
    const ushort FirstNamedId = 0x8000;

    /// <summary>
    /// Cancellation surfaces from the job as an OperationCanceledException, which goes through the
    /// same cleanup path as any other failure.
    /// </summary>
    public static ConversionResult Convert(PstFile source, string outputPath, ConversionOptions options,
                                           IProgress<ConversionProgress>? progress, CancellationToken ct)
    {
        if (File.Exists(outputPath)) throw new IOException($"The file '{outputPath}' already exists.");
        var sw = Stopwatch.StartNew();
        var result = new ConversionResult { OutputPath = outputPath };
        // The display name falls back to the source's own, and Encode picks the permute method
        // over no encoding.
        var writer = new PstWriter(outputPath, new PstWriterOptions
        {
            DisplayName = options.DisplayName ?? source.DisplayName,
            Crypt = options.Encode ? CryptMethod.Permute : CryptMethod.None,
        });
        try
        {
            new Job(source, writer, options, result, progress, ct).Run();
            progress?.Report(new ConversionProgress("Finishing", null, result.Items, result.Items, result.FailedItems, writer.BytesWritten));
            // Finish runs before Dispose; if Finish throws, the catch still disposes the writer
            // and deletes the file.
            writer.Finish();
            writer.Dispose();
        }
        catch
        {
            // A half-written PST is worse than none.
            writer.Dispose();
            // Only I/O and access errors from the delete are swallowed, so the exception that gets
            // rethrown is the conversion's own.
            try { File.Delete(outputPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        result.Elapsed = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Holds the state of one conversion; Convert creates it and runs it once.
    /// </summary>
    sealed class Job(PstFile source, PstWriter writer, ConversionOptions options, ConversionResult result,
                     IProgress<ConversionProgress>? progress, CancellationToken ct)
    {
        /// <summary>
        /// Cap on normal messages per folder; no option means no cap.
        /// </summary>
        readonly int _limit = options.MaxItemsPerFolder ?? int.MaxValue;
        /// <summary>
        /// A folder is added before its contents are copied, so loops in a damaged tree end.
        /// IsOrphan reads both sets.
        /// </summary>
        readonly HashSet<uint> _copiedFolders = [];
        readonly HashSet<uint> _copiedItems = [];
        readonly IReadOnlyDictionary<ushort, NamedProperty> _named = source.NamedProperties.ById;
        /// <summary>
        /// _done counts every CopyItem call, failed or not; _total is the CountItems estimate used
        /// as the progress total.
        /// </summary>
        long _done, _total;

        public void Run()
        {
            uint subtree = StoreLayout.FindIpmSubtree(source);
            uint trash = StoreLayout.FindWastebasket(source, subtree);
            // Marking the subtree keeps it from being copied again if it shows up as a child or as
            // an orphan.
            _copiedFolders.Add(subtree);
            _total = CountItems(subtree, 0);

            // A trash of 0 means none was found, and Add returns false when it is the subtree
            // itself. Its messages go straight into the output's Deleted Items without a new
            // folder. Because it is now in _copiedFolders, the subtree walk below skips it.
            if (trash != 0 && _copiedFolders.Add(trash))
            {
                string name = StoreLayout.SafeName(source.GetFolder(trash));
                CopyContents(trash, DeletedItems, name);
                foreach (var child in SubFolders(trash)) CopyFolder(child, DeletedItems, name);
            }
            // Top-level folders start with an empty path, so the paths that FolderFilter sees have
            // no leading slash.
            foreach (var child in SubFolders(subtree))
                CopyFolder(child, IpmSubtree, "");

            if (options.UseNodeIndex)
            {
                // Folders and items whose parent node is gone keep a place of their own.
                var nodes = source.Ndb.EnumerateNodes().ToList();
                // Zero means the holding folder does not exist yet; it is made on the first
                // orphan, so no empty folder appears.
                uint folders = 0, items = 0;
                // Folders are handled before messages, so messages copied inside an orphaned
                // folder are already in _copiedItems when the lazy Where of the message pass tests
                // them.
                foreach (var node in nodes.Where(n => Nid.TypeOf(n.Nid) == NidType.NormalFolder && IsOrphan(n)))
                {
                    if (folders == 0) folders = NewFolder(IpmSubtree, "Orphaned folders", "IPF.Note");
                    result.OrphanFolders++;
                    CopyFolder(node.Nid, folders, "Orphaned folders");
                }
                foreach (var node in nodes.Where(n => Nid.TypeOf(n.Nid) == NidType.NormalMessage && IsOrphan(n)))
                {
                    // These items are copied into their own folder below, so they are not also
                    // copied as orphans.
                    if (options.RecoveredDeletedItems?.Contains(node.Nid) == true) continue;
                    if (items == 0) items = NewFolder(IpmSubtree, "Orphaned items", "IPF.Note");
                    if (CopyItem(node.Nid, items, "Orphaned items", false)) result.OrphanItems++;
                }
            }
            // This runs whether or not UseNodeIndex is set, and the folder is created only when
            // the set is non-empty.
            if (options.RecoveredDeletedItems is { Count: > 0 } deleted)
            {
                uint folder = NewFolder(IpmSubtree, "Recovered deleted items", "IPF.Note");
                foreach (uint nid in deleted)
                    if (CopyItem(nid, folder, "Recovered deleted items", false)) result.DeletedItemsRecovered++;
            }
        }

        /// <summary>Not copied yet, and its parent is not a node of the file.</summary>
        bool IsOrphan(NbtEntry node) => !_copiedFolders.Contains(node.Nid) && !_copiedItems.Contains(node.Nid)
            && node.NidParent != node.Nid && !source.Ndb.TryFindNode(node.NidParent, out _);

        /// <summary>
        /// Makes a folder with no source counterpart; only ContainerClass is set, and it counts
        /// toward result.Folders.
        /// </summary>
        uint NewFolder(uint parent, string name, string? containerClass)
        {
            var props = new PropertyBag();
            if (containerClass is not null) props.Set(PropValue.FromString(PropIds.ContainerClass, containerClass));
            result.Folders++;
            return writer.CreateFolder(parent, name, props);
        }

        void CopyFolder(uint nid, uint parent, string parentPath)
        {
            ct.ThrowIfCancellationRequested();
            // Add also stops a folder from being visited twice, which ends cycles in a damaged
            // hierarchy.
            if (!_copiedFolders.Add(nid)) return;
            var folder = source.GetFolder(nid);
            string name = StoreLayout.SafeName(folder);
            string path = parentPath.Length == 0 ? name : parentPath + "/" + name;
            // A folder the filter rejects is skipped along with its subtree, but it stays in
            // _copiedFolders, so the orphan pass does not copy it either.
            if (options.FolderFilter is { } filter && !filter(path)) return;

            var props = new PropertyBag();
            try
            {
                // Only the container class and the comment are carried over. A read failure
                // becomes a warning, and the folder is still created with whatever was gathered.
                foreach (var p in folder.Properties.Values)
                    if (p.Id is PropIds.ContainerClass or PropIds.Comment) props.Set(p);
            }
            catch (PstFormatException ex) { Warn($"The properties of folder '{path}' could not be read: {ex.Message}"); }
            result.Folders++;
            // A blank name becomes "Untitled" in the output, while the path used for filtering and
            // warnings keeps the SafeName result.
            uint target = writer.CreateFolder(parent, string.IsNullOrWhiteSpace(name) ? "Untitled" : name, props);
            CopyContents(nid, target, path);
            foreach (var child in SubFolders(nid))
                CopyFolder(child, target, path);
        }

        void CopyContents(uint nid, uint target, string path)
        {
            // copied counts attempts, failed or not. With a limit of 100, a folder of 150 messages
            // tries the first 100 in MessageNids order and adds 50 to SkippedByLimit.
            int copied = 0;
            foreach (uint item in MessageNids(nid))
            {
                ct.ThrowIfCancellationRequested();
                if (copied >= _limit) { result.SkippedByLimit++; continue; }
                copied++;
                CopyItem(item, target, path, false);
            }
            // Associated items are not limited and are not part of _total.
            if (options.IncludeAssociatedItems)
                foreach (uint item in AssocMessageNids(nid))
                    CopyItem(item, target, path, true);
        }

        bool CopyItem(uint nid, uint target, string path, bool associated)
        {
            // The item is marked before it is read, so one that fails here is not retried by the
            // orphan pass.
            _copiedItems.Add(nid);
            bool copied = false;
            try
            {
                // A growth in the NDB's issue count while this message is read means it was read
                // with damage; Issues[issues] is the first new issue.
                int issues = source.Ndb.IssueCount;
                var (content, partial) = ReadMessage(source.GetMessage(nid));
                bool damaged = source.Ndb.IssueCount > issues;
                writer.AddMessage(target, content, associated);
                result.Items++;
                result.Attachments += content.Attachments.Count;
                if (partial || damaged) result.PartialItems++;
                if (damaged) Warn($"An item in '{path}' was copied with damage: {source.Ndb.Issues[issues].Message}");
                copied = true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is PstFormatException or InvalidDataException or ArgumentException or OverflowException or InvalidOperationException)
            {
                result.FailedItems++;
                Warn($"An item in '{path}' was skipped: {ex.Message}");
            }
            _done++;
            // The total never drops below done, because orphans and recovered items are not part
            // of the CountItems estimate.
            progress?.Report(new ConversionProgress("Copying", path, _done, Math.Max(_done, _total), result.FailedItems, writer.BytesWritten));
            return copied;
        }

        (MessageContent Content, bool Partial) ReadMessage(PstMessage message)
        {
            var content = new MessageContent();
            var props = message.Properties;
            // partial gathers every sign of loss: property read errors here, then failures of the
            // attachment table, of single attachments, or inside embedded messages.
            bool partial = props.Errors.Count > 0;
            foreach (var p in props.Values) Copy(p, content.Properties, content);
            foreach (var row in message.Recipients())
            {
                var recipient = new PropertyBag();
                // The row id and row version columns belong to the source's recipient table and
                // are dropped.
                foreach (var p in row.Values)
                    if (p.Id is not (PropIds.LtpRowId or PropIds.LtpRowVer)) recipient.Set(p);
                content.Recipients.Add(recipient);
            }
            List<PstAttachment> attachments;
            // If the attachment list cannot be read, the message is still copied without
            // attachments and counted as partial.
            try { attachments = message.Attachments(); }
            catch (PstFormatException) { attachments = []; partial = true; result.DamagedAttachments++; }
            foreach (var attachment in attachments)
            {
                try
                {
                    var copy = new AttachmentContent();
                    // The data object property of Object type is left out; the data is set below
                    // from EmbeddedMessage or ObjectData instead.
                    foreach (var p in attachment.Properties.Values)
                        if (!(p.Id == PropIds.AttachDataObject && p.Type == PropType.Object)) Copy(p, copy.Properties, content);
                    // The embedded message is read by a recursive call into its own
                    // MessageContent, so its named properties are kept on it.
                    if (attachment.Method == AttachMethod.EmbeddedMessage && attachment.EmbeddedMessage is { } inner)
                    {
                        var (embedded, innerPartial) = ReadMessage(inner);
                        copy.EmbeddedMessage = embedded;
                        partial |= innerPartial;
                    }
                    else copy.ObjectData = attachment.ObjectData;
                    partial |= attachment.Properties.Errors.Count > 0;
                    content.Attachments.Add(copy);
                }
                catch (Exception ex) when (ex is PstFormatException or InvalidDataException)
                {
                    // A failing attachment drops only itself; the message and its other
                    // attachments are still copied.
                    result.DamagedAttachments++;
                    partial = true;
                }
            }
            return (content, partial);
        }

        /// <summary>Copies a property; a named one of the message is registered by its name in
        /// the new file. Named properties of attachments have no place in the writer's input and
        /// are left out.</summary>
        void Copy(PropValue p, PropertyBag target, MessageContent message)
        {
            // Ids below 0x8000 are ordinary tags and are copied unchanged.
            if (p.Id < FirstNamedId) { target.Set(p); return; }
            // Named properties are kept only when the target is the message's own bag, which is
            // told apart from attachment bags by reference. An id missing from the name map is
            // dropped.
            if (!ReferenceEquals(target, message.Properties) || !_named.TryGetValue(p.Id, out var name)) return;
            // A string name is kept as is; otherwise the numeric LID is used, or 0 when none is
            // recorded.
            if (name.Name is { } text) message.SetNamed(name.PropertySet, text, p);
            else message.SetNamed(name.PropertySet, name.Lid ?? 0, p);
        }

        IEnumerable<uint> SubFolders(uint nid)
        {
            // With UseNodeIndex, children come from the nodes' parent links sorted by nid, so
            // folders missing from a damaged hierarchy table are still found. The table path
            // leaves out search folders.
            if (options.UseNodeIndex)
                return source.ChildrenByParent.TryGetValue(nid, out var children)
                    ? children.Where(k => Nid.TypeOf(k) == NidType.NormalFolder).OrderBy(k => k).ToList() : [];
            // A folder whose hierarchy cannot be read counts as having no subfolders.
            try { return source.GetFolder(nid).SubFolders().Where(f => !f.IsSearchFolder).Select(f => f.Nid).ToList(); }
            catch (PstFormatException) { return []; }
        }

        List<uint> MessageNids(uint nid) => Children(nid, NidType.NormalMessage, f => f.MessageNids());

        List<uint> AssocMessageNids(uint nid) => Children(nid, NidType.AssocMessage, f => f.AssocMessageNids());

        /// <summary>
        /// Lists a folder's children of one node type, either from the node index or from the
        /// folder's table via fromTable; a damaged table yields an empty list.
        /// </summary>
        List<uint> Children(uint nid, NidType type, Func<PstFolder, List<uint>> fromTable)
        {
            if (options.UseNodeIndex)
                return source.ChildrenByParent.TryGetValue(nid, out var children)
                    ? children.Where(k => Nid.TypeOf(k) == type).OrderBy(k => k).ToList() : [];
            try { return fromTable(source.GetFolder(nid)); }
            catch (PstFormatException) { return []; }
        }

        long CountItems(uint nid, int depth)
        {
            // Depth over 64 stops the count in a very deep or cyclic tree. The root's own messages
            // are not counted, and each folder adds at most _limit: with a limit of 100,
            // subfolders of 30 and 250 messages add 130.
            if (depth > 64) return 0;
            long count = depth == 0 ? 0 : Math.Min(MessageNids(nid).Count, _limit);
            foreach (var child in SubFolders(nid)) count += CountItems(child, depth + 1);
            return count;
        }

        void Warn(string text)
        {
            // Warnings stop at 500 entries; later ones are dropped, but the counters in result
            // still count those items.
            if (result.Warnings.Count < 500) result.Warnings.Add(text);
        }
    }
}
