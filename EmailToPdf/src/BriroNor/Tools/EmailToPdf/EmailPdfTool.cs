/*
 * Defines the PDF-output mail tool that the shared mail app host drives. It supplies the picker
 * and drop-zone texts, the accepted file patterns, the mail stores found on this PC and the tool's
 * display metadata. Opening the chosen paths goes straight to MailSources.Open, so the tool keeps
 * no state of its own.
 */
using BriroNor.Core.Conversion;
using BriroNor.Mail;
using BriroNor.MailApp;

namespace BriroNor.Tools.EmailToPdf;

internal sealed class EmailPdfTool : IMailTool
{
    public MailOutput Output => MailOutput.Pdf;

    public string SelectTitle => "Select the emails to save as PDF";
    public string SelectHint  =>
        "Choose Outlook data files (.pst, .ost), Outlook for Mac archives (.olm), .eml files or MBOX mailboxes, " +
        "or a whole folder. You can mix them. Your original files are only read, never changed.";
    public string DropText    => "Drag and drop mail files or folders here";

    /// <summary>
    /// The patterns also accept .emlx and .mbx, which the hint text does not name.
    /// </summary>
    public (string Name, string[] Patterns) FileType =>
        ("Mail files", new[] { "*.pst", "*.ost", "*.olm", "*.eml", "*.emlx", "*.mbox", "*.mbx" });
    public bool AcceptsFolders => true;

    public string Highlights => "PST · OST · OLM · EML · MBOX — Outlook, Outlook for Mac, Thunderbird, Gmail";

    /// <summary>
    /// Results from the five finders are joined in this order and copied into one list, with no
    /// removal of duplicates.
    /// </summary>
    public IReadOnlyList<FoundLocation> FindOnThisPc() =>
        MailFinder.OutlookDataFiles().Concat(MailFinder.OlmFiles())
            .Concat(MailFinder.MozillaAccounts()).Concat(MailFinder.MboxDownloads()).Concat(MailFinder.EmlFolders()).ToList();

    /// <summary>
    /// Paths may mix files and folders, since AcceptsFolders is true; progress may be null.
    /// </summary>
    public IMailSource Open(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress, CancellationToken ct) =>
        MailSources.Open(paths, progress, ct);

    /// <summary>
    /// Built once per tool instance by the initializer and returned unchanged by every read.
    /// </summary>
    public BriroNor.UI.ToolInfo Info { get; } = new()
    {
        Id = "pdf",
        Name = "Email to PDF Converter",
        Description = "Saves emails from Outlook (PST, OST), Outlook for Mac (OLM), EML and MBOX files as PDF documents, " +
                      "with pictures, attachments and the original folders. Works offline and without Outlook.",
        DemoDescription = "The demo saves the first 25 emails of every folder as PDF so you can check the result. " +
                          "The full version saves everything.",
        DemoShort = "Each saves 25 emails per folder.",
    };
}
