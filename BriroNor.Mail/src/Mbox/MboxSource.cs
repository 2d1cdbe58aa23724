using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MimeKit;
using BriroNor.Core.Conversion;

namespace BriroNor.Mail.Mbox;

/// <summary>
/// Reads MBOX files - the <c>From_</c>-separated text format written by Thunderbird, The Bat!,
/// Evolution and most other mailers, including <c>.mbox</c> bundles from Apple Mail. The delivery
/// date in each "From " line is kept with its message.
/// </summary>
public sealed class MboxSource : MimeMailSource
{
    /// <summary>Extensions that MBOX files carry.</summary>
    static readonly string[] MboxExtensions = ["", ".mbox", ".mbx", ".mbs"];

    /// <summary>Extensions that never hold message text, so files with them are not read as folders.</summary>
    static readonly string[] SkippedExtensions =
        [".msf", ".dat", ".json", ".html", ".htm", ".sqlite", ".db", ".plist", ".txt", ".ini", ".log", ".toc"];

    /// <summary>The ctime-style date ("Sun Jan  1 00:00:00 2023") at the end of a From_ line.</summary>
    static readonly Regex AsctimeDate = new(@"(?<mon>[A-Z][a-z]{2})\s+(?<day>\d{1,2})\s+(?<time>\d{1,2}:\d{2}(:\d{2})?)\s+(?<year>\d{4})",
        RegexOptions.Compiled);

    long _bytesTotal;
    long _bytesDone;
    readonly List<string> _files = [];
    /// <summary>
    /// Each listed message maps to the file it came from (an index into _files), the byte offset of
    /// its From_ line, and its length up to the next message. Load reads exactly this range back.
    /// </summary>
    readonly Dictionary<uint, (int File, long Offset, long Length)> _locations = [];

    MboxSource(string displayName) : base(displayName) { }

    /// <summary>Reads an MBOX file, or a folder holding some.</summary>
    public static MboxSource Open(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (paths.Count == 0) throw new ArgumentException("No file or folder was given.", nameof(paths));

        // Trailing separators are trimmed first, or a folder path ending in a slash would give an
        // empty name.
        var name = paths.Count == 1 ? Path.GetFileNameWithoutExtension(paths[0].TrimEnd('\\', '/')) : "MBOX files";
        var source = new MboxSource(string.IsNullOrWhiteSpace(name) ? "MBOX files" : name);
        source.Index(paths, progress, ct);
        return source;
    }

    void Index(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress, CancellationToken ct)
    {
        var plan = new List<(FolderBuilder Folder, string File)>();
        var roots = new List<FolderBuilder>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                var holder = NewFolder(Path.GetFileName(path.TrimEnd('\\', '/')));
                Discover(path, holder, plan, 0);
                // a single folder chosen is shown as what it holds rather than under its own name
                if (paths.Count == 1) roots.AddRange(holder.Children);
                else roots.Add(holder);
            }
            else if (File.Exists(path))
            {
                var folder = NewFolder(FolderNameFor(path));
                roots.Add(folder);
                if (LooksLikeMbox(path)) plan.Add((folder, path));
                else Warn($"'{Path.GetFileName(path)}' is not an MBOX file and was skipped.");
            }
            else Warn($"'{path}' was not found.");
        }

        // The total is summed before any file is read so that progress reports have a fixed
        // denominator. Files whose length cannot be read add 0.
        _bytesTotal = plan.Sum(p => SafeLength(p.File));
        foreach (var (folder, file) in plan) IndexFile(folder, file, progress, ct);
        Seal(roots, true);
    }

    void Discover(string dir, FolderBuilder parent, List<(FolderBuilder Folder, string File)> plan, int depth)
    {
        // Recursion stops below 33 levels, so a very deep tree cannot recurse without bound.
        if (depth > 32) return;

        // These are ".sbd" directories already walked together with their paired file. The
        // directory loop below skips them so their folders are not added twice.
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Thunderbird, The Bat! and the rest: each file beside its "<name>.sbd" sub-folder directory.
        // Inside an Apple ".mbox" bundle the "mbox" file is already read for the bundle itself
        // and would otherwise come back twice.
        var inBundle = IsAppleBundle(dir);
        foreach (var file in SafeFiles(dir))
        {
            // The bundle's own "mbox" file was planned by the caller through IsAppleBundle.
            if (inBundle && Path.GetFileName(file).Equals("mbox", StringComparison.OrdinalIgnoreCase)) continue;
            if (!IsCandidate(file)) continue;

            var folder = NewFolder(FolderNameFor(file));
            parent.Children.Add(folder);
            plan.Add((folder, file));

            // The path is built from the file's full path. It matches what SafeDirectories returns
            // for the same directory, and the set compares it ignoring case.
            var pairedDir = file + ".sbd";
            if (Directory.Exists(pairedDir))
            {
                consumed.Add(pairedDir);
                Discover(pairedDir, folder, plan, depth + 1);
            }
        }

        // Directories of their own: Apple Mail wraps a plain "mbox" file in a bundle "<folder>.mbox"
        // and keeps sub-folders as further bundles; a user may group folders in ordinary directories.
        foreach (var sub in SafeDirectories(dir))
        {
            if (consumed.Contains(sub)) continue;
            var name = Path.GetFileName(sub);
            // For example, "Inbox.mbox" becomes "Inbox" and "Inbox.sbd" becomes "Inbox".
            var folder = NewFolder(name.EndsWith(".mbox", StringComparison.OrdinalIgnoreCase)
                ? name[..^5]
                : name.EndsWith(".sbd", StringComparison.OrdinalIgnoreCase)
                    ? name[..^4]
                    : name);
            if (IsAppleBundle(sub)) plan.Add((folder, Path.Combine(sub, "mbox")));
            Discover(sub, folder, plan, depth + 1);
            // A directory shows up only when it holds a mailbox of its own or has sub-folders, so
            // empty or unrelated directories stay out of the tree.
            if (folder.Children.Count > 0 || plan.Any(p => p.Folder == folder)) parent.Children.Add(folder);
        }
    }

    /// <summary>Whether a file is a mailbox: its first line that is not blank is an mbox
    /// "From " separator.</summary>
    public static bool LooksLikeMbox(string path)
    {
        try
        {
            using var reader = new StreamReader(OpenRead(path));
            var buffer = new char[4096];
            int read = reader.ReadBlock(buffer, 0, buffer.Length);
            var first = new string(buffer, 0, read).TrimStart('\uFEFF', '\r', '\n', ' ', '\t');
            return first.StartsWith("From ", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    static bool IsAppleBundle(string dir) =>
        dir.EndsWith(".mbox", StringComparison.OrdinalIgnoreCase) &&
        File.Exists(Path.Combine(dir, "mbox")) && LooksLikeMbox(Path.Combine(dir, "mbox"));

    /// <summary>Whether a file found in a folder is a folder's MBOX. The decision is made from its
    /// content; files with clearly non-message extensions, hidden files and, outside the MBOX
    /// extensions, empty files are left out.</summary>
    static bool IsCandidate(string file)
    {
        var extension = Path.GetExtension(file).ToLowerInvariant();
        if (SkippedExtensions.Contains(extension)) return false;
        if (Path.GetFileName(file).StartsWith('.')) return false;
        // Files with an MBOX extension go straight to the content check. Any other file must also
        // be non-empty.
        return MboxExtensions.Contains(extension)
            ? LooksLikeMbox(file)
            : SafeLength(file) > 0 && LooksLikeMbox(file);
    }

    static string FolderNameFor(string file)
    {
        var name = Path.GetFileName(file);
        // Apple's bundle file is always named "mbox", so the folder takes the bundle directory's
        // name instead, which is then stripped of ".mbox" below.
        if (name.Equals("mbox", StringComparison.OrdinalIgnoreCase)) name = Path.GetFileName(Path.GetDirectoryName(file)) ?? name;
        foreach (var extension in MboxExtensions.Where(e => e.Length > 0))
            if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) return name[..^extension.Length];
        return name;
    }

    void IndexFile(FolderBuilder folder, string file, IProgress<ConversionProgress>? progress, CancellationToken ct)
    {
        // This index is stored with every message of the file, and Load uses it to find the path
        // again.
        var fileIndex = _files.Count;
        _files.Add(file);
        // Progress is cumulative across files. This file's bytes are added to what the earlier
        // files already counted.
        var baseDone = _bytesDone;
        long skipped = 0;

        try
        {
            using var stream = OpenRead(file);
            var parser = new MimeParser(stream, MimeFormat.Mbox, persistent: false);
            while (!parser.IsEndOfStream)
            {
                ct.ThrowIfCancellationRequested();
                MimeMessage message;
                try
                {
                    message = parser.ParseMessage(ct);
                }
                catch (FormatException ex)
                {
                    // A damaged part ends the reading of this file; the messages before it are kept.
                    Warn($"'{folder.Name}': reading stopped at a damaged part of the file ({ex.Message}).");
                    break;
                }

                // The range starts at the From_ line, not at the headers. Unquote removes that
                // line again when the message is loaded.
                var offset = parser.MboxMarkerOffset;
                var length = parser.Position - offset;
                // Deleted messages get no id and no location, so Load can never reach them.
                if (MimeConverter.IsExpunged(message.Headers)) { skipped++; continue; }

                var itemId = AddItem(folder, message, length, MimeConverter.IsRead(message.Headers), MarkerDate(parser.MboxMarker));
                _locations[itemId] = (fileIndex, offset, length);

                // parser.Position counts from the start of this file only, hence the base.
                _bytesDone = baseDone + parser.Position;
                progress?.Report(new ConversionProgress("Reading", folder.Name, _bytesDone, _bytesTotal, 0, 0));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Warn($"'{Path.GetFileName(file)}' could not be read: {ex.Message}");
        }

        if (skipped > 0)
            Warn($"'{folder.Name}': {skipped} deleted message{(skipped == 1 ? " was" : "s were")} skipped (Thunderbird had not removed them from the file yet).");
        // This runs after a damaged part, a read error, or a normal end alike. The next file then
        // starts from this file's full length, and the total is still reached.
        _bytesDone = baseDone + SafeLength(file);
    }

    protected override MimeMessage Load(uint itemId)
    {
        var (fileIndex, offset, length) = _locations[itemId];
        var raw = new byte[length];
        using (var stream = OpenRead(_files[fileIndex]))
        {
            stream.Seek(offset, SeekOrigin.Begin);
            stream.ReadExactly(raw);
        }

        using var copy = new MemoryStream(Unquote(raw));
        // The From_ line is already gone, so the bytes are parsed as a plain message rather than
        // as MBOX.
        return new MimeParser(copy, MimeFormat.Entity).ParseMessage();
    }

    /// <summary>
    /// The message without its From_ line, and with one ">" removed from every line that MBOX quoting
    /// has prefixed with ">" because it began with "From " (">From ", ">>From " and so on).
    /// </summary>
    internal static byte[] Unquote(byte[] raw)
    {
        // Without any newline the whole buffer is the From_ line, and the result is empty.
        var end = Array.IndexOf(raw, (byte)'\n');   // the From_ line runs to its newline
        var from = end < 0 ? raw.Length : end + 1;

        var output = new MemoryStream(raw.Length);
        var pos = from;
        while (pos < raw.Length)
        {
            var eol = Array.IndexOf(raw, (byte)'\n', pos);
            eol = eol < 0 ? raw.Length : eol + 1;
            var c = pos;
            while (c < eol && raw[c] == '>') c++;
            // Only lines with at least one ">" followed by "From " count. For example, ">>From a"
            // becomes ">From a", while "From a" and ">Fromage" stay as they are. The length test
            // keeps raw[c + 4] inside the line.
            var isFrom = c > pos && eol - c >= 5 && raw[c] == 'F' && raw[c + 1] == 'r' && raw[c + 2] == 'o' && raw[c + 3] == 'm' && raw[c + 4] == ' ';
            output.Write(raw, isFrom ? pos + 1 : pos, eol - (isFrom ? pos + 1 : pos));
            pos = eol;
        }
        return output.ToArray();
    }

    /// <summary>The delivery time in a From_ line, in UTC; <see langword="null"/> when the line has
    /// no date that can be read.</summary>
    internal static DateTime? MarkerDate(string? marker)
    {
        if (marker == null) return null;
        var match = AsctimeDate.Match(marker);
        if (!match.Success) return null;
        // The regex allows any run of spaces, and this rebuilds the date with single spaces so the
        // "d" formats match. For example, "Sun Jan  1 00:00:00 2023" gives "Jan 1 00:00:00 2023",
        // which reads as 1 January 2023, 00:00 UTC.
        var text = $"{match.Groups["mon"].Value} {match.Groups["day"].Value} {match.Groups["time"].Value} {match.Groups["year"].Value}";
        // Four formats cover a one- or two-digit hour with or without seconds. The weekday is
        // dropped, so a wrong weekday does not fail the parse.
        return DateTime.TryParseExact(text, ["MMM d HH:mm:ss yyyy", "MMM d H:mm:ss yyyy", "MMM d HH:mm yyyy", "MMM d H:mm yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)
            ? time
            : null;
    }

    /// <summary>An MBOX file may be open in a running mail client; reading must not fail because of it.</summary>
    static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read,
        FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);

    static long SafeLength(string file)
    {
        // An unreadable file counts as 0 bytes. As a candidate that is not an MBOX extension, it
        // is then skipped.
        try { return new FileInfo(file).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    static IEnumerable<string> SafeFiles(string dir)
    {
        // Names are sorted ignoring case so folders come out in the same order on every file
        // system.
        try { return Directory.GetFiles(dir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    static IEnumerable<string> SafeDirectories(string dir)
    {
        try { return Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}
