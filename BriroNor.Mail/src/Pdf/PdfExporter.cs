using System.Diagnostics;
using BriroNor.Core.Conversion;
using BriroNor.Core.Preview;

namespace BriroNor.Mail.Pdf;

/// <summary>
/// Turns an open mail store into a directory of PDFs: one per message, attachments beside it
/// and an identical subfolder tree.
/// </summary>
public static class PdfExporter
{
    /// <summary>Folder classes that hold something other than mail - everything else is scanned.</summary>
    private static readonly HashSet<string> NonMailFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "IPF.Contact", "IPF.Appointment", "IPF.Task", "IPF.StickyNote", "IPF.Journal"
    };

    /// <summary>Whether a folder holds mail.</summary>
    public static bool IsMailFolder(PreviewFolder f)
    {
        // A null or empty class counts as mail; a class that extends a listed one with a dot
        // suffix is excluded too, so "IPF.Contact.Custom" is skipped while "IPF.ContactX" is not.
        var cls = f.ContainerClass;
        return string.IsNullOrEmpty(cls) ||
               !NonMailFolders.Any(n => cls.Equals(n, StringComparison.OrdinalIgnoreCase)
                                     || cls.StartsWith(n + ".", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>How many messages would be exported - for the progress bar and the pre-flight.</summary>
    public static long CountItems(IMailSource source, int? limit = null) =>
        MailFolders(source.RootFolder).Sum(f => Math.Min(f.ItemCount, limit ?? int.MaxValue));

    /// <param name="progress">Receives progress.</param>
    public static async Task<ConversionResult> ExportAsync(
        IMailSource source,
        string outputFolder,
        PdfExportOptions? options = null,
        IProgress<ConversionProgress>? progress = null,
        CancellationToken ct = default)
    {
        options ??= new PdfExportOptions();

        // A name that is already there might be somebody else's file; taking it is refused.
        if (Directory.Exists(outputFolder) || File.Exists(outputFolder))
            throw new IOException($"'{outputFolder}' already exists.");

        var clock = Stopwatch.StartNew();
        var result = new ConversionResult { OutputPath = outputFolder };
        result.Warnings.AddRange(source.Warnings);

        int limit = options.MaxItemsPerFolder ?? int.MaxValue;
        // The total counts only mail folders, each capped at the limit, matching what
        // ExportFolderAsync will take.
        long total = CountItems(source, options.MaxItemsPerFolder);
        progress?.Report(new ConversionProgress("Starting the PDF engine", null, 0, total, 0, 0));

        // The renderer is started before the output folder is created, so a failure to start
        // leaves nothing on disk.
        await using var renderer = await PdfRenderer.StartAsync(options.Parallelism, options.BrowserPath, ct).ConfigureAwait(false);
        Directory.CreateDirectory(outputFolder);

        var job = new Job(source, renderer, options, result, limit, total, progress, ct);
        try
        {
            // The root is not a folder anybody has filed anything in, so only its children
            // are walked - it is never written itself.
            foreach (var child in source.RootFolder.Children)
                await job.ExportFolderAsync(child, outputFolder).ConfigureAwait(false);

            await job.DrainAsync().ConfigureAwait(false);
            // Fatal is thrown only after the drain, so every render already started has finished
            // before the catch deletes the folder.
            if (job.Fatal is { } fatal) throw fatal;  // full disk
        }
        catch
        {
            // Cancelled or failed - whatever has been written so far is removed.
            await job.DrainAsync(throwIfCancelled: false).ConfigureAwait(false);
            // Deletion runs after the second drain, so no background task is still writing into
            // the tree being removed.
            TryDeleteFolder(outputFolder);
            throw;
        }

        result.Elapsed = clock.Elapsed;
        progress?.Report(new ConversionProgress("Finished", null, total, total, result.FailedItems, job.BytesWritten));
        return result;
    }

    // parents first, then their sub-folders; like the export, nothing under a non-mail folder
    private static IEnumerable<PreviewFolder> MailFolders(PreviewFolder root) =>
        root.Children.Where(IsMailFolder).SelectMany(c => new[] { c }.Concat(MailFolders(c)));

    /// <summary>Delete without failing: a file that is still held open is retried a few times.</summary>
    private static void TryDeleteFolder(string path)
    {
        // At most five attempts with 200 ms between them, about one second in all; the loop stops
        // as soon as the folder is gone.
        for (int i = 0; i < 5 && Directory.Exists(path); i++)
        {
            try { Directory.Delete(path, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Thread.Sleep(200); }
        }
    }

    // =========================================================

    /// <summary>
    /// Renders on every browser tab at once, each PDF written the moment it is rendered.
    /// A render is referenced only for as long as its PDF has not been written.
    /// </summary>
    private sealed class Job
    {
        private readonly IMailSource _source;
        private readonly PdfRenderer _renderer;
        private readonly PdfExportOptions _options;
        private readonly ConversionResult _result;
        private readonly int _limit;
        private readonly SemaphoreSlim _slots;
        private readonly List<Task> _running = new();
        private readonly object _lock = new();
        private readonly long _total;
        private readonly IProgress<ConversionProgress>? _progress;
        private readonly CancellationToken _ct;
        private long _done, _bytes;

        public Job(IMailSource source, PdfRenderer renderer, PdfExportOptions options,
                   ConversionResult result, int limit, long total,
                   IProgress<ConversionProgress>? progress, CancellationToken ct)
        {
            _source = source; _renderer = renderer; _options = options; _result = result;
            _limit = limit; _total = total; _progress = progress; _ct = ct;
            // Only as many renders as there are tabs exist at once.
            _slots = new SemaphoreSlim(_renderer.Tabs);
        }

        /// <summary>The error the conversion ends with.</summary>
        public Exception? Fatal { get; private set; }

        public long BytesWritten => Interlocked.Read(ref _bytes);

        // ------------------------------------------------------------------ discovery, serial

        /// <summary>
        /// Walks one folder, reserving names on the way - the actual rendering and writing
        /// happen in the background and overlap. A name is reserved before the work it names
        /// is done.
        /// </summary>
        public async Task ExportFolderAsync(PreviewFolder folder, string parentPath)
        {
            _ct.ThrowIfCancellationRequested();
            // Once a full disk has been hit, remaining folders are not walked.
            if (Fatal is not null) return;
            // Contacts, calendars, tasks, notes and journals are not exported.
            if (!PdfExporter.IsMailFolder(folder)) return;

            var path = Path.Combine(parentPath, FileNames.Folder(folder.Name));
            var names = new FileNames();
            var created = false;

            var ids = _source.ItemIds(folder.Nid);
            // With a limit of 50 and 120 items, 70 are counted as skipped and only the first 50
            // ids are read.
            if (ids.Count > _limit)
                lock (_lock) _result.SkippedByLimit += ids.Count - _limit;

            foreach (var id in ids.Take(_limit))
            {
                _ct.ThrowIfCancellationRequested();
                if (Fatal is not null) return;

                MailDocument doc;
                try { doc = _source.ReadDocument(id); }
                catch (Exception ex) when (ex is not OperationCanceledException) { Fail(folder.Name, $"item {id}", ex); continue; }

                if (!created)  // only a folder that yields items - no empty directories
                {
                    Directory.CreateDirectory(path);
                    lock (_lock) _result.Folders++;
                    created = true;
                }

                // Names are reserved here, serially per folder, so two parallel saves never pick
                // the same base name.
                var baseName = names.Reserve(FileNames.ForEmail(doc));
                // The slot is taken before the task starts and released in SaveAsync's finally, so
                // renders waiting in line never outnumber the renderer's tabs.
                await _slots.WaitAsync(_ct).ConfigureAwait(false);
                var task = Task.Run(() => SaveAsync(doc, path, baseName, folder.Name), _ct);
                lock (_lock) _running.Add(task);
            }

            foreach (var child in folder.Children)
                await ExportFolderAsync(child, path).ConfigureAwait(false);
        }

        /// <summary>Waits for everything still rendering or writing.</summary>
        public async Task DrainAsync(bool throwIfCancelled = true)
        {
            Task[] running;
            // The list is copied under the lock, so it is never read while another thread changes it.
            lock (_lock) running = _running.ToArray();
            try { await Task.WhenAll(running).ConfigureAwait(false); }
            catch (Exception) when (!throwIfCancelled) { }     // cancellation, observed below
            catch (OperationCanceledException) { }              // cancelled before WhenAll
            if (throwIfCancelled) _ct.ThrowIfCancellationRequested();
        }

        // ------------------------------------------------------------------ background, parallel

        private async Task SaveAsync(MailDocument doc, string folderPath, string baseName, string folderName)
        {
            try
            {
                byte[] pdf = await _renderer.RenderAsync(doc.ToPrintableHtml(), _options.Page, _ct).ConfigureAwait(false);
                var path = Path.Combine(folderPath, baseName + ".pdf");
                Write(path, pdf);

                if (_options.SaveAttachments)
                {
                    // Attachments are written only after the message PDF, so an attachment folder
                    // never exists without its PDF.
                    var n = await SaveAttachmentsAsync(doc, Path.Combine(folderPath, baseName + " - attachments")).ConfigureAwait(false);
                    if (n > 0) lock (_lock) _result.Attachments += n;
                }

                lock (_lock) _result.Items++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A full disk ends the whole export: Fatal keeps the first such error, and the
                // drains still wait for the tasks already running.
                if (ex is IOException io && IsDiskFull(io))
                    lock (_lock) { _result.FailedItems++; Fatal ??= ex; }
                else Fail(folderName, baseName, ex);
            }
            finally
            {
                _slots.Release();
                // Progress is reported for failed items as well, so _done reaches the total even
                // when some messages fail.
                _progress?.Report(new ConversionProgress(
                    Resources.SavingDocuments, folderName,
                    Interlocked.Increment(ref _done), _total,
                    _result.FailedItems, Interlocked.Read(ref _bytes)));
            }
        }

        /// <summary>
        /// The attachments themselves and every attached e-mail, rendered beside its sender's
        /// PDF. The folder is only made when there is something to put in it.
        /// </summary>
        private async Task<long> SaveAttachmentsAsync(MailDocument doc, string folder)
        {
            var files = doc.Files.ToList();
            if (files.Count == 0 && doc.AttachedEmails.Count == 0) return 0;

            Directory.CreateDirectory(folder);
            var names = new FileNames();
            long written = 0;

            foreach (var f in files)
            {
                var name = names.Reserve(FileNames.Clean(Path.GetFileNameWithoutExtension(f.FileName), 100));
                Write(Path.Combine(folder, name + FileNames.Extension(f.FileName, f.MimeType)), f.Data);
                written++;
            }

            // a message can carry more than one attached message
            foreach (var email in doc.AttachedEmails)
            {
                var pdf = await _renderer.RenderAsync(email.ToPrintableHtml(), _options.Page, _ct).ConfigureAwait(false);
                // A blank subject falls back to a fixed name; Reserve keeps repeats distinct.
                var name = names.Reserve(FileNames.Clean(string.IsNullOrWhiteSpace(email.Subject) ? "Attached email" : email.Subject, 80));
                Write(Path.Combine(folder, name + ".pdf"), pdf);
                written++;

                // Nested attachments recurse into their own subfolder named after the attached
                // message's PDF.
                if (email.Files.Any() || email.AttachedEmails.Count > 0)
                    written += await SaveAttachmentsAsync(email, Path.Combine(folder, name + " - attachments")).ConfigureAwait(false);
            }

            return written;
        }

        /// <summary>
        /// `CreateNew`: whether a name is free was checked when it was reserved; a file placed
        /// there in between is never overwritten.
        /// </summary>
        private void Write(string path, byte[] data)
        {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(data);
            Interlocked.Add(ref _bytes, data.Length);
        }

        private void Fail(string folder, string item, Exception ex)
        {
            lock (_lock)
            {
                _result.FailedItems++;
                // Warnings are capped; FailedItems stays exact.
                if (_result.Warnings.Count < 1000)
                    _result.Warnings.Add($"{folder} / {item}: {ex.Message}");
            }
        }

        private static bool IsDiskFull(IOException ex)
        {
            // The low 16 bits of the HResult hold the Win32 error code.
            int error = ex.HResult & 0xFFFF;
            return error is 39 or 112;  // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL
        }
    }
}
