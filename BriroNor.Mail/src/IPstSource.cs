using BriroNor.Core.Preview;
using BriroNor.Core.Writer;

namespace BriroNor.Mail;

/// <summary>A mail source that can be written into a PST: its folder tree, and each item as
/// message content.</summary>
public interface IPstSource
{
    string DisplayName { get; }
    PreviewFolder RootFolder { get; }
    IReadOnlyList<string> Warnings { get; }
    IReadOnlyList<uint> ItemIds(uint folderId);
    MessageContent ReadForPst(uint itemId);
}
