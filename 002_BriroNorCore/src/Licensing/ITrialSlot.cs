namespace BriroNor.Core.Licensing;

/// <summary>Storage for the trial record.</summary>
public interface ITrialSlot
{
    /// <summary>
    /// The record is read back as the exact string that Write stored.
    /// </summary>
    string Read();

    /// <summary>
    /// Each call replaces the whole record rather than appending to it.
    /// </summary>
    void Write(string record);
}
