// The places each format is discovered. Reading a source is separate and needs no discovery at all
// (you can be handed one). This only saves hunting for the folder afterwards, which in Thunderbird
// means walking a profile path nobody could be expected to guess.

namespace BriroNor.MailApp;

/// <summary>Where this machine already holds each kind of mail, to offer instead of a blank folder picker.</summary>
public static class MailFinder
{
    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    static string Downloads => Path.Combine(Home, "Downloads");

    // The folders a mail file was likely exported to.
    static string[] UserFolders => [Downloads, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)];

    /// <summary>Thunderbird, Postbox and SeaMonkey profiles. A mailbox is an mbox file with no extension.</summary>
    public static IEnumerable<FoundLocation> MozillaAccounts()
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var bases = new (string Name, string Path)[] {
            ("Thunderbird", Path.Combine(roaming, "Thunderbird", "Profiles")),
            ("Postbox", Path.Combine(roaming, "Postbox", "Profiles")),
            ("SeaMonkey", Path.Combine(roaming, "Mozilla", "SeaMonkey", "Profiles"))
        };

        // Profiles are searched in both Mail and ImapMail. An account is listed only when one of
        // its first 1000 files has no extension and passes the mbox check, so folders holding no
        // mailbox are skipped.
        foreach (var (app, profilesRoot) in bases)
            foreach (var profile in SafeDirectories(profilesRoot))
                foreach (var root in new[] { Path.Combine(profile, "Mail"), Path.Combine(profile, "ImapMail") })
                    foreach (var account in SafeDirectories(root))
                        // Accounts hold extensionless mbox files directly in the account folder.
                        if (SafeFiles(account, "*", depth: 0, limit: 1000).Any(f =>
                            Path.GetExtension(f).Length == 0 && Mail.Mbox.MboxSource.LooksLikeMbox(f)))
                            yield return new FoundLocation($"{app}: {Path.GetFileName(account)}", account);
    }

    /// <summary>Mbox exports sitting in Downloads: `.mbox` by name, regardless of what generated them.</summary>
    public static IEnumerable<FoundLocation> MboxDownloads()
        => SafeFiles(Downloads, "*.mbox", depth: 4)
            .Select(f => new FoundLocation(Path.GetFileNameWithoutExtension(f), f));

    /// <summary>Folders `.eml` is likely exported into, but only once there is actual mail in there.</summary>
    public static IEnumerable<FoundLocation> EmlFolders()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        foreach (var folder in SafeDirectories(Path.Combine(local, "Microsoft", "Windows Live Mail")))
            if (HasEml(folder, recursive: true))
                yield return new FoundLocation($"Windows Live Mail: {Path.GetFileName(folder)}", folder);

        // A user folder is offered only when it directly holds at least one real .eml file, so an
        // empty Downloads never shows up.
        foreach (var folder in UserFolders)
            if (HasEml(folder, recursive: false))
                yield return new FoundLocation($"Emails in {Path.GetFileName(folder)}", folder);
    }

    /// <summary>Outlook for Mac archives in the user folders. There is no default path to walk into.</summary>
    public static IEnumerable<FoundLocation> OlmFiles()
        => UserFolders.SelectMany(d => SafeFiles(d, "*.olm", depth: 3))
            .Select(f => new FoundLocation(Path.GetFileNameWithoutExtension(f), f));

    /// <summary>Outlook data files, classic .pst and new-Outlook .ost.</summary>
    public static IEnumerable<FoundLocation> OutlookDataFiles()
    {
        // Outlook keeps its data under LocalAppData\Microsoft\Outlook or in Documents\Outlook Files.
        var folders = new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Outlook Files"),
        };
        // The "?" wildcard matches any single character, so this pattern also returns other
        // three-letter extensions ending in "st"; the filter below keeps only .pst and .ost.
        return folders.SelectMany(d => SafeFiles(d, "*.?st", depth: 1))
            .Where(f => f.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".ost", StringComparison.OrdinalIgnoreCase))
            .Select(f => new FoundLocation(Path.GetFileName(f), f));
    }

    // Whether a folder really holds mail, rather than its being a place mail files merely could
    // live: an empty Downloads is not an export folder.
    private static bool HasEml(string dir, bool recursive)
    {
        try {
            if (!Directory.Exists(dir)) return false;
            // Windows Live Mail is searched recursively, while the user folders are searched at
            // their top level only. An exported .eml set further down Documents is therefore not
            // found.
            var options = new EnumerationOptions { RecurseSubdirectories = recursive, MaxRecursionDepth = 4, IgnoreInaccessible = true };
            // The "*.eml*" pattern also matches names that merely contain ".eml" before more text.
            // Each match is then checked by IsEmlFile, so a name alone never counts as mail.
            return Directory.EnumerateFiles(dir, "*.eml*", options).Any(Mail.Eml.EmlSource.IsEmlFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static IEnumerable<string> SafeDirectories(string dir)
    {
        // GetDirectories reads the whole listing at once, so an access error is thrown and caught
        // here instead of surfacing later during enumeration.
        try { return Directory.Exists(dir) ? Directory.GetDirectories(dir) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Returns at most limit paths, 50 unless the caller asks otherwise. A missing or unreadable
    /// folder gives an empty list instead of an exception, so one bad location never stops the
    /// others being found.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string dir, string pattern, int depth, int limit = 50)
    {
        try {
            if (!Directory.Exists(dir)) return [];
            // MaxRecursionDepth counts levels below dir, so depth 0 reads only dir itself, and
            // depth 4 reads dir and up to four folder levels beneath it.
            var options = new EnumerationOptions { RecurseSubdirectories = depth > 0, MaxRecursionDepth = depth, IgnoreInaccessible = true };
            // A profile's Mail folder can hold more than mailboxes, and a Downloads folder many downloads.
            return Directory.EnumerateFiles(dir, pattern, options).Take(limit).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}
