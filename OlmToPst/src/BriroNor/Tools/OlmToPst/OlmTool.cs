/*
 * Defines the OLM converter as an IMailTool: fixed texts for the picker, the drop area and the
 * descriptions, a file filter, and an Info record whose demo texts build in the per-folder item
 * cap. Finding archives on this PC is handed to MailFinder.OlmFiles. Opening the chosen files is
 * handed to OlmSource.Open, which gets the paths, progress reporter and cancellation token
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BriroNor.Core.Conversion;
using BriroNor.Core.Licensing;
using BriroNor.Mail;
using BriroNor.Mail.Olm;
using BriroNor.MailApp;
using BriroNor.UI;

namespace BriroNor.Tools.OlmToPst;

/// <summary>The OLM to PST converter: writes Outlook for Mac archives into a new PST file.</summary>
internal sealed class OlmTool : IMailTool
{
    /// <summary>
    /// Both demo texts state the demo's item cap, LicenseStatus.DemoItemsPerFolder.
    /// </summary>
    public ToolInfo Info { get; } = new()
    {
        Id = "olm",
        Name = "OLM to PST Converter",
        Description =
            "Converts Outlook for Mac archives (.olm) into an Outlook PST file for Windows: emails " +
            "of every folder and account, contacts and groups, calendar (with repeating events), " +
            "tasks and notes. Works without Outlook.",
        DemoDescription =
            "The demo saves the first " + LicenseStatus.DemoItemsPerFolder + " items of every folder so you can " +
            "check the result in Outlook. The full version saves everything.",
        DemoShort = "Each saves " + LicenseStatus.DemoItemsPerFolder + " items per folder.",
    };

    public string SelectTitle => "Select the Outlook for Mac archive (.olm)";
    public string SelectHint =>
        "Choose the .olm file exported from Outlook for Mac (File › Export). " +
        "Emails, contacts, calendar, tasks and notes of the local store and of each account " +
        "become folders in the new PST. Your original file is only read, never changed.";
    public string DropText => "Drag and drop OLM files here";
    /// <summary>
    /// The display name is paired with its glob patterns, and the only pattern is *.olm.
    /// </summary>
    public (string Name, string[] Patterns) FileType { get; } = ("Outlook for Mac archives", ["*.olm"]);
    /// <summary>
    /// Folders are refused, so only individual archive files can be chosen.
    /// </summary>
    public bool AcceptsFolders => false;
    public string Highlights =>
        "Emails · Contacts · Calendar · Tasks · Notes — Outlook 2011 to Microsoft 365 for Mac";

    /// <summary>
    /// ToList runs the whole search at call time and returns a fixed snapshot.
    /// </summary>
    public IReadOnlyList<FoundLocation> FindOnThisPc() => MailFinder.OlmFiles().ToList();

    public IMailSource Open(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress,
        CancellationToken ct) => OlmSource.Open(paths, progress, ct);
}
