/*
 * Settable options with defaults: no store GUID, a "Personal Folders" display name and Permute
 * encryption.
 */
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Writer;

public sealed class PstWriterOptions
{
    public Guid? StoreUid { get; set; }
    public string DisplayName { get; set; } = "Personal Folders";
    public CryptMethod Crypt { get; set; } = CryptMethod.Permute;
}
