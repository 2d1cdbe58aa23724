using System.Runtime.CompilerServices;
using System.Diagnostics;
using BriroNor.Core.Conversion;
using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Preview;
using BriroNor.Core.Writer;

namespace BriroNor.Mail;

public sealed class MailExportOptions
{
    /// <summary>Name of the Personal Folders root. Optional.</summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Export at most this many items per folder (the most recent ones). <c>null</c> = everything.
    /// </summary>
    public int? MaxItemsPerFolder { get; set; }
}

public static class PstExporter
{
    private const uint nidRootFolder = 0x122;
    private const uint nidIpmSubtree = 0x8022;
    private const uint nidTrash = 0x8062;

    /// <summary>
    /// Writes <paramref name="source"/>'s folder tree and messages into a new PST file.
    /// </summary>
    public static ConversionResult Export(IPstSource source, string outputPath,
                                          MailExportOptions? options = null, IProgress<ConversionProgress>? progress = null,
                                          CancellationToken ct = default)
    {
        options ??= new MailExportOptions();
        // Refuses to overwrite; the catch below deletes the output, so writing over an existing
        // file would destroy it on failure.
        if (File.Exists(outputPath)) throw new IOException($"The file '{outputPath}' already exists.");

        var sw = Stopwatch.StartNew();
        var result = new ConversionResult { OutputPath = outputPath };
        result.Warnings.AddRange(source.Warnings);
        // Without a limit the cap is int.MaxValue, which no folder reaches, so nothing is skipped.
        int limit = options.MaxItemsPerFolder ?? int.MaxValue;
        // The estimate counts each folder's own item count capped at the limit, so it matches what
        // CopyFolder actually copies; a folder of 12 items with a limit of 5 adds 5.
        long total = Folders(source.RootFolder).Sum(f => (long)Math.Min(f.ItemCount, limit));

        var writer = new PstWriter(outputPath, new PstWriterOptions
        {
            DisplayName = options.DisplayName ?? source.DisplayName,
        });
        try
        {
            var job = new Job(source, writer, result, limit, total, progress, ct);
            // The source root is a library wrapper, not a real container; everything below it is.
            foreach (var child in source.RootFolder.Children)
                job.CopyFolder(child, nidIpmSubtree, child.Name);
            // The default-folder properties point at real NIDs, so they can only be recorded
            // once the whole tree exists.
            job.SetDefaultFolders();

            progress?.Report(new ConversionProgress("Finishing", null, total, total,
                                                    result.FailedItems, writer.BytesWritten));
            // Finish must run before Dispose; on the success path both run here and the catch
            // never sees this writer again.
            writer.Finish();
            writer.Dispose();
        }
        catch
        {
            // A half-written PST is worse than none — don't leave something that looks valid.
            writer.Dispose();
            TryDelete(outputPath);
            throw;
        }

        // Elapsed covers the whole run, including Finish.
        result.Elapsed = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Depth-first, parent before children; the root itself is not included.
    /// </summary>
    private static IEnumerable<PreviewFolder> Folders(PreviewFolder root) =>
        root.Children.SelectMany(c => Folders(c).Prepend(c));

    private static void TryDelete(string path)
    {
        // Only file-system errors are swallowed so the original exception still reaches the
        // caller.
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Display names of top-level folders that are mapped onto the store's own Deleted Items
    /// and recorded as its Sent Items.
    /// </summary>
    private static readonly string[] TrashNames = { "Trash", "Deleted", "Deleted Items", "Deleted Messages", "Bin" };
    private static readonly string[] SentNames = { "Sent", "Sent Items", "Sent Mail", "Sent Messages" };

    /// <summary>One export pass; the recursion would otherwise carry the shared state around by hand.</summary>
    private sealed class Job(IPstSource source, PstWriter writer, ConversionResult result, int limit,
                             long total, IProgress<ConversionProgress>? progress, CancellationToken ct)
    {
        /// <summary>
        /// Counts items attempted, including failed ones, so progress advances past damaged
        /// messages.
        /// </summary>
        private long _done;
        private bool _trashUsed;
        /// <summary>
        /// Each special folder is taken once; later folders with matching names stay ordinary
        /// folders.
        /// </summary>
        private bool _sentSet, _inboxSet;
        private readonly PropertyBag _defaultFolders = new();

        /// <summary>
        /// Records the collected default-folder entry ids on the root folder.
        /// </summary>
        public void SetDefaultFolders()
        {
            // Nothing is written to the root when no folder carried a known container class.
            if (_defaultFolders.Count > 0)
                writer.SetFolderProperties(nidRootFolder, _defaultFolders);
        }

        public void CopyFolder(PreviewFolder folder, uint parentNid, string path)
        {
            ct.ThrowIfCancellationRequested();
            // The folder must exist before its items are added, since they are written under its
            // NID.
            uint nid = MapFolder(folder, parentNid);

            int copied = 0;
            foreach (uint id in source.ItemIds(folder.Nid))
            {
                ct.ThrowIfCancellationRequested();
                // The limit keeps the most recent items: the list is newest-first.
                if (copied >= limit)
                {
                    // Skipped items are counted but not read, so the limit also saves the read
                    // cost.
                    result.SkippedByLimit++;
                    continue;
                }
                copied++;

                CopyItem(id, nid, path);
                _done++;
                progress?.Report(new ConversionProgress("Copying", path, _done, total, result.FailedItems, writer.BytesWritten));
            }

            // Children are copied after the folder's own items; their path is built from this one,
            // e.g. "Inbox/Work".
            foreach (var child in folder.Children)
                CopyFolder(child, nid, path + "/" + child.Name);
        }

        private void CopyItem(uint id, uint folderNid, string path)
        {
            MessageContent content;
            try
            {
                // Cancellation passes through; every other read error only costs this one item.
                content = source.ReadForPst(id);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // One damaged message is not reason to lose the rest.
                Fail(path, ex);
                return;
            }

            try
            {
                writer.AddMessage(folderNid, content);
                result.Items++;
                result.Attachments += content.Attachments.Count;
            }
            catch (Exception ex) when (ex is ArgumentException or OverflowException or InvalidDataException)
            {
                Fail(path, ex);
            }
        }

        private void Fail(string path, Exception ex)
        {
            result.FailedItems++;
            // Warnings stop at 500 while FailedItems keeps counting, so a badly damaged source
            // cannot grow the list without bound.
            if (result.Warnings.Count < 500)
                result.Warnings.Add($"An item in '{path}' was skipped: {ex.Message}");
        }

        private uint MapFolder(PreviewFolder folder, uint parentNid)
        {
            result.Folders++;

            // The first top-level folder named like a trash folder becomes the store's own Deleted Items.
            bool underRoot = parentNid == nidIpmSubtree;
            // The mapped trash folder gets no new folder and no container class; its items go into
            // the store's existing Deleted Items.
            if (underRoot && !_trashUsed && Is(folder.Name, TrashNames))
            { _trashUsed = true; return nidTrash; }

            var bag = new PropertyBag();
            bag.Set(PropValue.FromString(PropIds.ContainerClass, folder.ContainerClass ?? "IPF.Note"));
            // A blank name would give an unnamed folder, so "Untitled" is used instead.
            uint nid = writer.CreateFolder(parentNid, string.IsNullOrWhiteSpace(folder.Name) ? "Untitled" : folder.Name, bag);

            if (underRoot && !_inboxSet && Is(folder.Name, new[] { "Inbox" }))
            {
                _inboxSet = true;
                writer.SetReceiveFolder(nid);
            }

            string? cc = folder.ContainerClass;
            // Only the first folder of each class is recorded, at any depth, unlike the name
            // matches which need a top-level folder.
            if (cc != null && DefaultFolderProps.TryGetValue(cc, out ushort defProp)
                && !_defaultFolders.Contains(defProp))
            {
                _defaultFolders.Set(PropValue.FromBinary(defProp, writer.EntryIdFor(nid)));
            }

            // PR_IPM_SENTMAIL_ENTRYID lives on the message store, not on the folder.
            if (underRoot && !_sentSet && Is(folder.Name, SentNames))
            {
                _sentSet = true;
                writer.SetStoreProperty(PropValue.FromBinary(PropIds.IpmSentMailEntryId, writer.EntryIdFor(nid)));
            }

            return nid;
        }

        private static bool Is(string name, string[] names) =>
            ((ReadOnlySpan<string>)names).Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The default-folder entry-id properties of the root folder, by container class. The
        /// first folder of each class wins.
        /// </summary>
        private static readonly Dictionary<string, ushort> DefaultFolderProps = new(StringComparer.OrdinalIgnoreCase)
        {
            ["IPF.Appointment"] = PropIds.IpmAppointmentEntryId,
            ["IPF.Contact"] = PropIds.IpmContactEntryId,
            ["IPF.Journal"] = PropIds.IpmJournalEntryId,
            ["IPF.StickyNote"] = PropIds.IpmNoteEntryId,
            ["IPF.Task"] = PropIds.IpmTaskEntryId,
        };
    }
}
