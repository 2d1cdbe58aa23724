// Where a mail source already exists on this machine: a Thunderbird profile, a Downloads folder, a
// place Outlook keeps its data. The file pickers can walk up to any of this, but nothing points at
// it, so every tool has to be navigated there by hand every single time, and the ones buried under
// AppData never get opened at all. These locations are looked for instead.

namespace BriroNor.MailApp;

/// <summary>One discovered place to look: what it is called and where the files are.</summary>
public sealed record FoundLocation(string Label, string Path);
