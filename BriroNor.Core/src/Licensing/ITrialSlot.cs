namespace BriroNor.Core.Licensing;

/// <summary>Storage for the trial record: one place a trial record can live. The trial counter reads every slot and
/// writes every slot it can, so demo use is remembered even if some slots are lost.</summary>
public interface ITrialSlot
{
    /// <summary>
    /// The record is read back as the exact string that Write stored.
    /// </summary>
    string? Read();

    /// <summary>
    /// Each call replaces the whole record rather than appending to it.
    /// </summary>
    void Write(string record);
}
