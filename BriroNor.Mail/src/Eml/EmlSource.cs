/*
 * Builds a MimeMailSource from .eml and .emlx files and directories. Open names the source, and
 * Index first gathers a plan of (folder, file) pairs; Discover walks directories recursively and
 * mirrors subdirectories as child folders. Index then reads each planned file once with Read,
 * registers it through AddItem, and maps the item id to its path in _files. Load re-reads a file
 * by id later, so the files must still be there after indexing. Unreadable or non-mail files
 * become warnings rather than errors.
 */
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using BriroNor.Core.Conversion;

namespace BriroNor.Mail.Eml;

/// <summary>
/// Reads single-message files: <c>.eml</c> (RFC 822) and Apple Mail's <c>.emlx</c>, which holds
/// a byte-count line, the message, then a property list with the message's flags. A chosen
/// folder keeps its structure: each subfolder becomes a folder.
/// </summary>
public sealed class EmlSource : MimeMailSource
{
    /// <summary>
    /// A header line starts with one or more printable ASCII characters other than the colon,
    /// followed by a colon.
    /// </summary>
    static readonly Regex HeaderLine = new(@"^[!-9;-~]+:", RegexOptions.Compiled);
    static readonly string[] MailHeaders = ["from:", "to:", "subject:", "date:", "received:", "message-id:", "mime-version:", "return-path:"];
    /// <summary>
    /// Finds the integer under the flags key of the .emlx property list; Read uses only its bit 0.
    /// </summary>
    static readonly Regex ReadFlags = new(@"<key>flags</key>\s*<integer>(\d+)</integer>", RegexOptions.Compiled);

    readonly Dictionary<uint, string> _files = [];

    EmlSource(string displayName) : base(displayName) { }

    /// <summary>Whether a file holds one message: after an .emlx byte-count line, its first
    /// line is a header and the header block names a mail header.</summary>
    public static bool IsEmlFile(string path)
    {
        try
        {
            // Only the first 4096 bytes are examined, decoded as Latin-1 so that any byte sequence
            // maps to characters. FileShare.ReadWrite lets files held open elsewhere still be
            // probed.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buffer = new byte[4096];
            int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            var lines = Encoding.Latin1.GetString(buffer, 0, read).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            // For .emlx, a numeric first line such as "1523" is the byte count and is dropped
            // before the header test.
            if (lines.Count > 0 && IsEmlx(path) && long.TryParse(lines[0].Trim(), out _)) lines.RemoveAt(0);
            // The header block ends at the first empty line; without a listed mail header in it,
            // the file is rejected.
            var header = lines.TakeWhile(l => l.Length > 0).ToList();
            return header.Count > 0 && HeaderLine.IsMatch(header[0])
                && header.Any(l => MailHeaders.Any(h => l.StartsWith(h, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    static bool IsEmlx(string path) => path.EndsWith(".emlx", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads .eml/.emlx files and folders of them.</summary>
    public static EmlSource Open(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (paths.Count == 0) throw new ArgumentException("No file or folder was given.", nameof(paths));
        // Trailing separators are trimmed so that a folder path yields its folder name; several
        // paths share the name "EML files".
        var name = paths.Count == 1 ? Path.GetFileNameWithoutExtension(paths[0].TrimEnd('\\', '/')) : "EML files";
        var source = new EmlSource(string.IsNullOrWhiteSpace(name) ? "EML files" : name);
        source.Index(paths, progress, ct);
        return source;
    }

    void Index(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress, CancellationToken ct)
    {
        // Files are only planned here and read afterwards, so progress can report a known total.
        var plan = new List<(FolderBuilder Folder, string File)>();
        var roots = new List<FolderBuilder>();
        FolderBuilder? loose = null, single = null;
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                var holder = NewFolder(Path.GetFileName(path.TrimEnd('\\', '/')));
                Discover(path, holder, plan, 0);
                if (paths.Count == 1) single = holder;
                else roots.Add(holder);
            }
            else if (File.Exists(path) && IsEmlFile(path))
            {
                // All loose files in one call share one folder, named after the first loose file's
                // parent directory, or "Inbox" when that has no name.
                if (loose is null) roots.Add(loose = NewFolder(Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))) is { Length: > 0 } dir ? dir : "Inbox"));
                plan.Add((loose, path));
            }
            else if (File.Exists(path)) Warn($"'{Path.GetFileName(path)}' is not an email file and was skipped.");
            else Warn($"'{path}' was not found.");
        }

        for (int i = 0; i < plan.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (folder, file) = plan[i];
            // Progress is reported before each file is read, so it runs from 0 to count − 1.
            progress?.Report(new ConversionProgress("Reading", Path.GetFileName(file), i, plan.Count, 0, 0));
            try
            {
                var (message, isRead) = Read(file);
                // The item records the file's size, read flag and last write time; the returned id
                // maps back to the path for Load.
                var id = AddItem(folder, message, new FileInfo(file).Length, isRead, File.GetLastWriteTimeUtc(file));
                _files[id] = file;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
            {
                Warn($"'{Path.GetFileName(file)}' could not be read: {ex.Message}");
            }
        }
        // A single chosen folder is shown as what it holds, unless it holds messages itself.
        if (single is not null)
        {
            // Choosing one folder that holds only subfolders A and B gives top folders A and B; if
            // it also holds messages directly, it stays as the one top folder.
            if (plan.Any(p => p.Folder == single)) roots.Add(single);
            else roots.AddRange(single.Children);
        }
        Seal(roots, keepEmpty: false);
    }

    void Discover(string dir, FolderBuilder folder, List<(FolderBuilder, string)> plan, int depth)
    {
        // Recursion stops past depth 32. Files are planned before subfolders, and each list is
        // sorted ignoring case, so the order is stable.
        if (depth > 32) return;
        foreach (var file in Directory.EnumerateFiles(dir).Order(StringComparer.OrdinalIgnoreCase))
            if (IsEmlFile(file)) plan.Add((folder, file));
        foreach (var sub in Directory.EnumerateDirectories(dir).Order(StringComparer.OrdinalIgnoreCase))
        {
            var child = NewFolder(Path.GetFileName(sub));
            folder.Children.Add(child);
            Discover(sub, child, plan, depth + 1);
        }
    }

    /// <summary>The message of an .eml or .emlx file, and whether it was read (.emlx flags bit 0;
    /// an .eml counts as read).</summary>
    static (MimeMessage Message, bool IsRead) Read(string file)
    {
        var bytes = File.ReadAllBytes(file);
        if (!IsEmlx(file)) return (MimeMessage.Load(new MemoryStream(bytes)), true);
        // An .emlx starts with a decimal byte count on its own line, then that many message bytes,
        // then the property list.
        int newline = Array.IndexOf(bytes, (byte)'\n');
        if (newline < 0 || !int.TryParse(Encoding.ASCII.GetString(bytes, 0, newline).Trim(), out var length))
            throw new FormatException("The .emlx byte count is missing.");
        // A count larger than the bytes that follow is clamped, so the rest is read as the message
        // and the property list is empty, which makes the message count as unread.
        length = Math.Min(length, bytes.Length - newline - 1);
        var message = MimeMessage.Load(new MemoryStream(bytes, newline + 1, length));
        var plist = Encoding.UTF8.GetString(bytes, newline + 1 + length, bytes.Length - newline - 1 - length);
        var flags = ReadFlags.Match(plist);
        // Read is bit 0 of flags: a value of 3 counts as read, and 2 does not.
        return (message, flags.Success && (long.Parse(flags.Groups[1].Value) & 1) != 0);
    }

    protected override MimeMessage Load(uint itemId) => Read(_files[itemId]).Message;
}
