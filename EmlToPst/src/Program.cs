using BriroNor.MailApp;
using BriroNor.Tools.EmlToPst;

/// <summary>The entry point. Hands the EML tool to the shared mail-tool host.</summary>
internal static class Program
{
    /// <summary>
    /// STAThread is needed because the desktop UI and its file pickers require a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => MailToolApp.Run(args, new EmlTool());
}
