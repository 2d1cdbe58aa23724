/*
 * Describes the MBOX to PST tool to a shared mail-tool host through IMailTool: picker and drop
 * texts, accepted file patterns, places to search on this PC, and the way chosen paths are opened
 * as a mail source. The host reads these members and then calls Open with the user's chosen paths.
 */
using BriroNor.Core.Conversion;
using BriroNor.Mail;
using BriroNor.Mail.Mbox;
using BriroNor.MailApp;
using BriroNor.UI;

namespace BriroNor.Tools.MboxToPst;

/// The MBOX to PST tool. Beside MBOX files it also accepts whole mail folders.
internal sealed class MboxTool : IMailTool
{
    public string SelectTitle => "Select MBOX files or a mail folder";

    public string SelectHint =>
        "Choose .mbox files, or a whole folder such as a Thunderbird profile or a Gmail " +
        "Takeout export: every mailbox in it becomes a folder in the new PST, with " +
        "subfolders kept. Your original files are only read, never changed.";

    public string DropText => "Drag and drop MBOX files or folders here";

    // "*" folds in the mailbox files that have no extension.
    public (string Name, string[] Patterns) FileType =>
        ("MBOX files", ["*.mbox", "*.mbx", "*.mbs", "*"]);

    /// <summary>
    /// True, so whole directories can be picked or dropped, as the select hint and drop text say.
    /// </summary>
    public bool AcceptsFolders => true;

    public string Highlights => "Thunderbird · Apple Mail · Gmail Takeout · Postbox · SeaMonkey · Eudora";

    /// <summary>
    /// Concat keeps order, so Mozilla account locations come before MBOX downloads in the list.
    /// </summary>
    public IReadOnlyList<FoundLocation> FindOnThisPc() =>
        MailFinder.MozillaAccounts().Concat(MailFinder.MboxDownloads()).ToList();

    /// <summary>
    /// Passes the paths, progress reporter and cancellation token unchanged to MboxSource.Open.
    /// </summary>
    public IMailSource Open(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress,
                            CancellationToken ct) => MboxSource.Open(paths, progress, ct);

    /// <summary>
    /// Built once per tool instance by the get-only property initializer.
    /// </summary>
    public ToolInfo Info { get; } = new()
    {
        Id = "mbox",
        Name = "MBOX to PST Converter",
        Description =
            "Converts MBOX mailboxes from Thunderbird, Apple Mail, Gmail Takeout and other " +
            "mail apps into an Outlook PST file. Works without Outlook.",
        DemoDescription =
            "The demo saves the first 25 emails of every " +
            "folder so you can check the result in Outlook. The full version saves " +
            "everything.",
        DemoShort = "Each saves 25 emails per folder.",
    };
}
