using System.Net;
using System.Text;
using BriroNor.Core.Preview;

namespace BriroNor.Mail.Pdf;

/// <summary>One email as it is printed: its header fields, body, attachments and the emails
/// attached to it.</summary>
public sealed class MailDocument
{
    public string Subject { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Cc { get; set; } = "";
    public DateTime? Date { get; set; }
    public string? Html { get; set; }
    public string? Text { get; set; }
    public List<DocumentAttachment> Attachments { get; } = [];
    public List<MailDocument> AttachedEmails { get; } = [];

    /// <summary>The attachments that are files of their own, not pictures shown in the body.</summary>
    public IEnumerable<DocumentAttachment> Files => Attachments.Where(a => !a.Inline);

    public static MailDocument FromDetail(PreviewDetail detail) => new()
    {
        Subject = detail.Subject, From = detail.From, To = detail.To, Cc = detail.Cc, Date = detail.Date, Text = detail.Body,
    };

    /// <summary>A self-contained page: a header block, then the HTML body, or the text body
    /// escaped. Pictures the mail carries are embedded, since the renderer loads nothing else
    /// on its own.</summary>
    public string ToPrintableHtml()
    {
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var b = new StringBuilder();
        b.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(E(Subject)).Append("</title>")
         .Append("<style>body{font-family:sans-serif;font-size:11pt;margin:0}.mailhead{border-bottom:1px solid #999;margin-bottom:12pt;padding-bottom:6pt}")
         .Append(".mailhead h1{font-size:15pt;margin:0 0 6pt}.mailhead td{padding:1pt 8pt 1pt 0;vertical-align:top}.mailhead td:first-child{color:#555}")
         .Append("pre{white-space:pre-wrap;font-family:inherit}</style></head><body><div class=\"mailhead\"><h1>")
         .Append(E(Subject)).Append("</h1><table>");
        void Row(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) b.Append("<tr><td>").Append(label).Append("</td><td>").Append(E(value)).Append("</td></tr>");
        }
        Row("From:", From);
        Row("To:", To);
        Row("Cc:", Cc);
        Row("Date:", Date?.ToLocalTime().ToString("dddd, d MMMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        Row("Attachments:", string.Join("; ", Files.Select(f => f.FileName).Concat(AttachedEmails.Select(e => e.Subject))));
        b.Append("</table></div>");
        if (!string.IsNullOrWhiteSpace(Html)) b.Append(EmbedInlinePictures(Html));
        else b.Append("<pre>").Append(E(Text)).Append("</pre>");
        return b.Append("</body></html>").ToString();
    }

    string EmbedInlinePictures(string html)
    {
        foreach (var a in Attachments.Where(a => !string.IsNullOrEmpty(a.ContentId)))
        {
            var uri = $"data:{a.MimeType};base64,{Convert.ToBase64String(a.Data)}";
            html = html.Replace("cid:" + a.ContentId!.Trim('<', '>'), uri, StringComparison.OrdinalIgnoreCase);
        }
        return html;
    }
}

/// <summary>A file attached to a mail; <paramref name="inline"/> marks a picture shown in the body.</summary>
public sealed class DocumentAttachment(string fileName, string mimeType, byte[] data, string? contentId, bool inline)
{
    public string FileName { get; } = fileName;
    public string MimeType { get; } = mimeType;
    public byte[] Data { get; } = data;
    public string? ContentId { get; } = contentId;
    public bool Inline { get; } = inline;
}

public enum PaperSize { A4, Letter }

public sealed class PdfExportOptions
{
    /// <summary>Null: every item of every folder.</summary>
    public int? MaxItemsPerFolder { get; set; }
    /// <summary>How many pages render at once.</summary>
    public int Parallelism { get; set; } = 2;
    /// <summary>The browser to render with; null finds one.</summary>
    public string? BrowserPath { get; set; }
    public PdfPageOptions Page { get; set; } = new();
    public bool SaveAttachments { get; set; } = true;
}
