/*
 * Status bits combined by OR: Read plus HasAttach gives 0x11.
 */
namespace BriroNor.Core.Messaging;

[Flags]
public enum MessageFlags
{
    Read = 0x01, Unmodified = 0x02, Submit = 0x04, Unsent = 0x08,
    HasAttach = 0x10, FromMe = 0x20, Associated = 0x40, Resend = 0x80,
}
