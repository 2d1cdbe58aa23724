namespace BriroNor.Core.Messaging;

/// <summary>
/// The numbers are the stored attach method values and must stay as they are.
/// </summary>
public enum AttachMethod
{
    None = 0,
    ByValue = 1,
    ByReference = 2,
    ByRefResolve = 3,
    ByRefOnly = 4,
    EmbeddedMessage = 5,   // attached item is a nested Message
    Ole = 6,
}
