namespace BriroNor.Core.Licensing;

/// <summary>A licensing or activation failure, carrying a message to show the user.</summary>
public sealed class LicenseException : Exception
{
    /// <summary>
    /// The message is shown to the user as it is by LicenseManager.
    /// </summary>
    public LicenseException(string message) : base(message) { }
}
