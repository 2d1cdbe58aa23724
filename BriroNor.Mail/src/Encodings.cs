using System.Runtime.CompilerServices;
using System.Text;

namespace BriroNor.Mail;

/// <summary>
/// .NET Core doesn't ship the legacy code page encoding tables that many old
/// mails are written in (windows-1252 and the rest). Register the full set of
/// .NET Framework code pages once, so mail in those charsets reads correctly.
/// </summary>
static class Encodings
{
    /// <summary>
    /// Runs once when the module loads, before any code here can decode a legacy charset, so no
    /// caller has to remember to register it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() =>
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
}
