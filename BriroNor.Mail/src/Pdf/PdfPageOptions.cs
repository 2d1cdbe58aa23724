namespace BriroNor.Mail.Pdf;

/// <summary>
/// What one PDF page looks like: the paper, and what is done about a message that points to
/// something on the internet. Both steer the one HTML -> PDF converter every PDF export shares.
/// </summary>
public sealed class PdfPageOptions
{
    /// <summary>
    /// The paper size applies to every page of every PDF in the export.
    /// </summary>
    public PaperSize Paper { get; init; }

    /// <summary>Follow the remote pictures and stylesheets the message points to. Off = fully offline and private.</summary>
    public bool LoadRemoteContent { get; init; }
}
