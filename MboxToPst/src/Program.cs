using BriroNor.MailApp;
using BriroNor.Tools.MboxToPst;

/// Entry point for the MBOX to PST tool. The wizard plumbing lives in BriroNor.MailApp;
/// the single line below is this tool's whole specification.
internal static class Program
{
    /// <summary>
    /// WinForms dialogs and drag and drop need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => MailToolApp.Run(args, new MboxTool());
}
