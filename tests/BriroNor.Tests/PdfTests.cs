/*
 * Exports a mixed selection to PDF through a browser executable found under stubs/. The selection
 * holds a sample PST, an EML folder, an mbox file and an OLM archive. The results are then
 * inspected with the pdfinfo and pdftotext tools. One test checks the copied folder tree, the
 * paper size, the extracted text and the attachment folders. The other cancels after the first
 * finished item and expects no output folder to remain.
 */
using System.Diagnostics;
using BriroNor.Core.Conversion;
using BriroNor.Mail;
using BriroNor.Mail.Pdf;

namespace BriroNor.Tests;

public class PdfTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("pdf").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The Edge stand-in of stubs/, found from the test's own folder upwards.</summary>
    static string Browser()
    {
        // Walks up from the test's base directory until stubs/msedge exists, so the lookup works
        // wherever the build output sits; it throws if no ancestor has the file.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "msedge"))) return Path.Combine(dir.FullName, "stubs", "msedge");
        throw new FileNotFoundException("stubs/msedge");
    }

    /// <summary>
    /// Runs a command-line tool, reads all of its standard output before waiting for exit, and
    /// returns that text.
    /// </summary>
    static string Run(string tool, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    /// <summary>
    /// The caller owns the returned source and must also delete the PST file whose path comes back
    /// in pst.
    /// </summary>
    IMailSource Mixed(out string pst)
    {
        pst = PstWriterTests.WriteSample(3);
        Directory.CreateDirectory(Path.Combine(_dir, "Eml"));
        File.WriteAllText(Path.Combine(_dir, "Eml", "a.eml"), "From: Ann <ann@example.com>\r\nTo: bob@example.com\r\nSubject: Eml letter\r\nDate: Tue, 3 Mar 2026 10:00:00 +0000\r\n\r\nEml body text\r\n");
        File.WriteAllText(Path.Combine(_dir, "box.mbox"), "From a@b Tue Mar  3 10:00:00 2026\nFrom: Cid <cid@example.com>\nSubject: Boxed letter\n\nBoxed body\n");
        return MailSources.Open([pst, Path.Combine(_dir, "Eml"), Path.Combine(_dir, "box.mbox"), OlmTests.WriteArchive(_dir)]);
    }

    [Fact]
    public async Task A_mixed_selection_is_saved_as_one_PDF_per_mail_in_a_copy_of_the_folder_tree()
    {
        using var source = Mixed(out var pst);
        var output = Path.Combine(_dir, "PDFs");
        var result = await PdfExporter.ExportAsync(source, output, new PdfExportOptions
        {
            BrowserPath = Browser(), MaxItemsPerFolder = 2, Page = new PdfPageOptions { Paper = PaperSize.Letter },
        });
        File.Delete(pst);

        Assert.Equal(0, result.FailedItems);
        Assert.Equal(1, result.SkippedByLimit);   // the PST's Inbox holds 3
        var work = Directory.GetDirectories(output, "Work", SearchOption.AllDirectories).Single();
        var report = Directory.GetFiles(work, "*.pdf").Single();
        Assert.Contains("Quarterly report", Path.GetFileName(report));
        // Letter paper must come out as 612 x 792 points, in the exact line format pdfinfo prints.
        Assert.Contains("Page size:       612 x 792 pts (letter)", Run("pdfinfo", report));
        var text = Run("pdftotext", report, "-");
        Assert.Contains("Quarterly report", text);
        Assert.Contains("Ann Sender", text);
        Assert.Contains("HTML body", text);
        // Attachments go into a folder named after the mail's PDF with " - attachments" appended;
        // the attached email is itself rendered as a PDF there.
        var beside = Path.ChangeExtension(report, null) + " - attachments";
        Assert.True(File.Exists(Path.Combine(beside, "report.bin")));
        Assert.Contains("inner body", Run("pdftotext", Directory.GetFiles(beside, "*.pdf").Single(), "-"));
        Assert.Contains("Eml body text", Run("pdftotext", Directory.GetFiles(output, "*Eml letter.pdf", SearchOption.AllDirectories).Single(), "-"));
        Assert.Single(Directory.GetFiles(output, "*Boxed letter.pdf", SearchOption.AllDirectories));
        Assert.Single(Directory.GetFiles(output, "*Olm project.pdf", SearchOption.AllDirectories));
        // Each exported item yields one PDF; the single extra file is the attached email's PDF in
        // the attachments folder.
        Assert.Equal(result.Items, Directory.GetFiles(output, "*.pdf", SearchOption.AllDirectories).Length - 1);
    }

    [Fact]
    public async Task A_cancelled_export_leaves_no_folder()
    {
        using var source = Mixed(out var pst);
        var output = Path.Combine(_dir, "Stopped");
        using var cts = new CancellationTokenSource();
        // With one item processed at a time, cancelling from the progress callback once an item is
        // done stops the export partway.
        var progress = new Progress<ConversionProgress>(p => { if (p.ItemsDone >= 1) cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            PdfExporter.ExportAsync(source, output, new PdfExportOptions { BrowserPath = Browser(), Parallelism = 1 }, progress, cts.Token));
        File.Delete(pst);
        // A cancelled export must remove the output folder it had started instead of leaving
        // partial results.
        Assert.False(Directory.Exists(output));
    }
}
