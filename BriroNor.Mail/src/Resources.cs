using System.Resources;

namespace BriroNor.Mail;

/// <summary>The library's strings, from Resources.resx.</summary>
internal static class Resources
{
    static readonly ResourceManager Manager = new("BriroNor.Mail.Resources", typeof(Resources).Assembly);

    /// <summary>The stage of the PDF export in which mail is written; progress counts items in it.</summary>
    public static string SavingDocuments => Manager.GetString(nameof(SavingDocuments))!;
}
