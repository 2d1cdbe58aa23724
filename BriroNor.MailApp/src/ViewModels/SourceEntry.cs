/*
 * Presents one file or folder path for display, and each property reads the file system again
 * whenever it is accessed.
 */
using Avalonia.Media;
using BriroNor.UI;

namespace BriroNor.MailApp.ViewModels;

public sealed class SourceEntry {
    public required string Path { get; init; }
    /// <summary>
    /// Trailing separators are trimmed so that "C:\Mail\" gives "Mail" rather than an empty name.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));
    public bool IsFolder => System.IO.Directory.Exists(Path);
    public string Info => IsFolder ? "Folder · " + Path : Format.Size(SafeLength(Path)) + " · " + Path;
    public Geometry IconData => BrandTheme.Icon(IsFolder ? "FolderOpen" : "Mail");

    /// <summary>
    /// An unreadable file shows a size of zero instead of throwing.
    /// </summary>
    private static long SafeLength(string path) {
        try { return new System.IO.FileInfo(path).Length; } catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { return 0; }
    }
}
