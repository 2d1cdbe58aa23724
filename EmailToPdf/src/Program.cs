/*
 * Starts the shared mail host with the PDF tool and returns its exit code.
 */
using BriroNor.MailApp;
using BriroNor.Tools.EmailToPdf;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args) => MailToolApp.Run(args, new EmailPdfTool());
}
