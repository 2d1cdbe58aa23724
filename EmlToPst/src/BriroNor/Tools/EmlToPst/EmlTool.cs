using System.Collections.Generic;
using System.Linq;
using BriroNor.Core.Conversion;
using BriroNor.Mail;
using BriroNor.Mail.Eml;
using BriroNor.MailApp;
using BriroNor.UI;

namespace BriroNor.Tools.EmlToPst;

/// <summary>
/// Turns EML (RFC 822) and EMLX email files into PST. This class supplies what is specific to
/// EML, and <see cref="MailToolApp"/> supplies the rest.
///
/// EML differs mainly by being a folder full of messages rather than one file per folder, so the
/// picker offers a folder and opening keeps that folder's structure in the PST rather than folding
/// it flat.
/// </summary>
internal sealed class EmlTool : IMailTool
{
    /// <summary>
    /// The demo limit in these texts is the first 25 emails per folder.
    /// </summary>
    public ToolInfo Info { get; } = new()
    {
        Id = "eml",
        Name = "EML to PST Converter",
        Description =
            "Converts EML and EMLX email files from Windows Live Mail, Thunderbird, eM Client, " +
            "Apple Mail and other mail apps into an Outlook PST file. Works without Outlook.",
        DemoDescription =
            "The demo saves the first 25 emails of every folder so " +
            "you can check the result in Outlook. The full version saves everything.",
        DemoShort = "Each saves 25 emails per folder.",
    };

    public string SelectTitle => "Select EML files or a folder of emails";

    public string SelectHint =>
        "Choose .eml or .emlx files, or a whole folder: its subfolders become folders in the new " +
        "PST, so a Windows Live Mail store or an exported mailbox keeps its structure. Your " +
        "original files are only read, never changed.";

    public string DropText => "Drag and drop EML files or folders here";

    /// <summary>
    /// Both extensions go to the picker filter, so .eml and .emlx files show up side by side.
    /// </summary>
    public (string Name, string[] Patterns) FileType =>
        ("Email files", ["*.eml", "*.emlx"]);

    /// <summary>
    /// True lets users pick or drop whole folders, whose subfolders become folders in the PST.
    /// </summary>
    public bool AcceptsFolders => true;

    public string Highlights =>
        "Windows Live Mail · Thunderbird · eM Client · Apple Mail · Outlook Express";

    /// <summary>
    /// The list is copied so callers get a fixed snapshot instead of rerunning the search on each
    /// enumeration.
    /// </summary>
    public IReadOnlyList<FoundLocation> FindOnThisPc() => MailFinder.EmlFolders().ToList();

    /// <summary>
    /// Every chosen path goes to EmlSource together, which keeps the folder structure; progress may
    /// be null.
    /// </summary>
    public IMailSource Open(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress,
        CancellationToken ct) => EmlSource.Open(paths, progress, ct);
}
