/*
 * Drives a four-step mail conversion wizard: the user adds mail files or folders, and a background
 * scan opens them into an IMailSource that is shown in Preview. The user then picks an output name
 * and folder, and the source is exported either to a new PST file or to a folder of PDFs, ending
 * with a summary. The opened source lives in _source from ScanAsync until CloseSource disposes it,
 * and StartAsync reads it in between. One _cts field holds the token of whichever background task
 * started last, so Cancel stops that task. Demo licensing decides whether Start can run and caps
 * how many items are saved per folder.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BriroNor.Core.Conversion;
using BriroNor.Core.Licensing;
using BriroNor.Core.Preview;
using BriroNor.Mail;
using BriroNor.Mail.Pdf;
using BriroNor.UI;
using BriroNor.UI.ViewModels;

namespace BriroNor.MailApp.ViewModels;

/// <summary>Where the wizard stands; it starts on Select.</summary>
public enum MailStep { Select, Scanning, Preview, Save, Working, Done }

/// <summary>
/// Select → Preview → Save as (a new .pst, or a folder of PDFs) → Done.
/// One model serves both apps; <see cref="Tool"/>, <see cref="IsPdf"/> and a few words tell
/// them apart.
/// </summary>
public sealed partial class MailToolViewModel : ToolShellViewModel
{
    private readonly IMailTool _tool;
    private IMailSource? _source;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Replaced at each StartAsync and read by OnProgress to show elapsed time and estimate the
    /// time left.
    /// </summary>
    private Stopwatch _clock = new();

    /// <summary>
    /// The base receives the four header titles; only the third depends on whether this tool
    /// outputs PDF or PST.
    /// </summary>
    public MailToolViewModel(IMailTool tool, Branding brand, TrialCounter? trial = null)
        : base(brand, [
            "Select mail",
            "Preview",
            tool.Output == MailOutput.Pdf ? "Save as PDF" : "Save as PST",
            "Done",
        ], trial)
    {
        _tool = tool;
        OutputFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // PDF is mostly printed; open it on the paper you normally use.
        Paper = RegionInfo.CurrentRegion.IsMetric ? PaperSize.A4 : PaperSize.Letter;

        // HasSources is computed, so it must be raised by hand when the list changes, and
        // ScanCommand's CanExecute, which is bound to HasSources, must be re-queried.
        Sources.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasSources));
            ScanCommand.NotifyCanExecuteChanged();
        };
        // When DemoUsedUp changes, StartCommand is re-queried because CanStart reads it; when the
        // app leaves demo mode, the limit banner from an earlier demo result is hidden.
        Licensing.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Licensing.DemoUsedUp))
            {
                StartCommand.NotifyCanExecuteChanged();
            }
            if (e.PropertyName == nameof(Licensing.IsDemo) && !Licensing.IsDemo)
            {
                ResultLimited = false;
            }
        };
    }

    public IMailTool Tool => _tool;
    public bool IsPdf => _tool.Output == MailOutput.Pdf;
    public PreviewViewModel Preview { get; } = new();

    public IReadOnlyList<PaperSize> PaperSizes { get; } = [PaperSize.A4, PaperSize.Letter];

    public ObservableCollection<SourceEntry> Sources { get; } = new();
    public ObservableCollection<FoundLocation> Found { get; } = new();

    /// <summary>
    /// Each change raises all six Is* flags and, through OnStepChanged, moves the header highlight.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSelect), nameof(IsScanning),
        nameof(IsPreview), nameof(IsSave), nameof(IsWorking), nameof(IsDone))]
    private MailStep _step;
    [ObservableProperty] private string? _selectError;

    [ObservableProperty] private string _scanStatus = "";
    [ObservableProperty] private double _scanProgress;
    [ObservableProperty] private bool _scanIndeterminate = true;
    [ObservableProperty] private string _sourceTitle = "";
    [ObservableProperty] private string _warningText = "";

    [ObservableProperty] private string _outputFolder = "";
    [ObservableProperty] private string _outputName = "";
    [ObservableProperty] private string? _saveError;

    [ObservableProperty] private double _workProgress;
    [ObservableProperty] private string _workStatus = "";
    [ObservableProperty] private string _workDetail = "";
    [ObservableProperty] private string _workTimes = "";
    [ObservableProperty] private bool _saveAttachments = true;
    [ObservableProperty] private bool _loadRemoteContent;
    [ObservableProperty] private PaperSize _paper;

    [ObservableProperty] private ConversionResult? _result;
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private bool _resultLimited;
    [ObservableProperty] private string _resultLimitText = "";

    // ---- words that differ for PDF ----

    /// <summary>The save sentence.</summary>
    public string SaveTitle => IsPdf ? "Where should the PDF files be saved?" : "Where should the new PST be saved?";
    public string NameLabel => IsPdf ? "New folder name" : "File name";
    public string SaveNote => IsPdf
        ? "A new folder is created with the same folders as your mailbox. Each email becomes one PDF named by date and subject. Contacts, calendar, tasks and notes are not included."
        : "Every selected mailbox becomes a folder in the PST. A Trash folder goes into Outlook's Deleted Items.";
    public string NextText => IsPdf ? "Next: save as PDF" : "Next: save as PST";
    public string StartText => IsPdf ? "Save as PDF" : "Convert now";
    public string WorkingTitle => IsPdf ? "Creating PDF files…" : "Converting…";
    public string DoneTitle => IsPdf ? "PDF files are ready" : "Conversion complete";
    public string DoneHint => IsPdf
        ? "Each email is one PDF, named by date and subject. Attachments are in a folder next to their email's PDF."
        : "To open the file in Outlook: File › Open & Export › Open Outlook Data File, then choose the new PST.";
    public string OutputPill => IsPdf ? "PDFs open on any device" : "PST opens in every Outlook version";

    // ---- steps ----

    public bool IsSelect => Step == MailStep.Select;
    public bool IsScanning => Step == MailStep.Scanning;
    public bool IsPreview => Step == MailStep.Preview;
    public bool IsSave => Step == MailStep.Save;
    public bool IsWorking => Step == MailStep.Working;
    public bool IsDone => Step == MailStep.Done;

    /// <summary>
    /// Only Preview and Save have a way back. Leaving Preview closes the source, so it has to be
    /// scanned again; going from Save back to Preview keeps it open. In Scanning and Working, Back
    /// does nothing and Cancel is used instead.
    /// </summary>
    [RelayCommand]
    private void Back()
    {
        switch (Step)
        {
            case MailStep.Preview:
                CloseSource();
                Step = MailStep.Select;
                break;
            case MailStep.Save:
                Step = MailStep.Preview;
                break;
        }
    }

    /// <summary>
    /// Cancels the token of the scan or export that started most recently; does nothing before the
    /// first one.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Clears the sources and the result but keeps the Found list, output folder and name, so a
    /// second run starts from the same save settings.
    /// </summary>
    [RelayCommand]
    private void StartOver()
    {
        CloseSource();
        Sources.Clear();
        Result = null;
        SaveError = null;
        Step = MailStep.Select;
    }

    // ---- selecting ----

    public bool HasSources => Sources.Count > 0;

    /// <summary>
    /// SelectError is cleared first, so afterwards it only reflects folders rejected in this call.
    /// Paths already listed are skipped, compared without regard to case. A path that is neither a
    /// folder nor a file is dropped without any message.
    /// </summary>
    public void AddSources(IEnumerable<string> paths)
    {
        SelectError = null;
        foreach (var path in paths)
        {
            if (Sources.Any(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            if (Directory.Exists(path))
            {
                if (!_tool.AcceptsFolders)
                {
                    SelectError = "Please choose files, not a folder.";
                }
                else
                {
                    Sources.Add(new SourceEntry { Path = path });
                }
            }
            else if (File.Exists(path))
            {
                Sources.Add(new SourceEntry { Path = path });
            }
        }
    }

    [RelayCommand]
    private void RemoveSource(SourceEntry entry) => Sources.Remove(entry);

    /// <summary>
    /// Replaces the earlier search results rather than adding to them, and sets a hint when nothing
    /// is found.
    /// </summary>
    [RelayCommand]
    private void FindOnThisPc()
    {
        Found.Clear();
        SelectError = null;
        foreach (var location in _tool.FindOnThisPc())
        {
            Found.Add(location);
        }
        if (Found.Count == 0)
        {
            SelectError = "Nothing was found in the usual places. Use Add files or Add folder to choose it yourself.";
        }
    }

    /// <summary>
    /// Goes through AddSources, so the same duplicate and folder rules apply.
    /// </summary>
    [RelayCommand]
    private void PickFound(FoundLocation location) => AddSources([location.Path]);

    // ---- scanning ----

    [RelayCommand(CanExecute = nameof(HasSources))]
    private async Task ScanAsync()
    {
        // Disposes any source left from an earlier scan and cancels its token before a new one is
        // opened.
        CloseSource();
        Step = MailStep.Scanning;
        ScanIndeterminate = true;
        ScanProgress = 0;
        ScanStatus = "Reading your mail…";
        // One source shows its own name; three sources show "3 selected items".
        SourceTitle = Sources.Count == 1 ? Sources[0].Name : $"{Sources.Count} selected items";
        // The paths are copied so that edits to Sources during the scan do not reach the
        // background open.
        var paths = Sources.Select(s => s.Path).ToList();

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Progress<T> is created on the UI thread and posts its callbacks back to it, so the bound
        // properties can be set here. The bar stays indeterminate until a total is reported; after
        // that, 50 of 200 items gives 25.
        var progress = new Progress<ConversionProgress>(p =>
        {
            ScanStatus = p.Folder is null ? "Reading your mail…" : "Reading " + p.Folder + "…";
            if (p.ItemsTotal > 0)
            {
                ScanIndeterminate = false;
                ScanProgress = 100.0 * p.ItemsDone / p.ItemsTotal;
            }
        });

        try
        {
            // Passing ct to Task.Run as well means a cancel before the work starts also ends in
            // OperationCanceledException.
            var source = await Task.Run(() => _tool.Open(paths, progress, ct), ct);
            _source = source;
            // A source counts as empty only if its root holds no items and has no subfolders; the
            // first warning is added to explain why.
            if (source.RootFolder.TotalItemCount == 0 && source.RootFolder.Children.Count == 0)
            {
                SelectError = "No mail was found in what you selected." +
                              (source.Warnings.Count > 0 ? " " + source.Warnings[0] : "");
                CloseSource();
                Step = MailStep.Select;
                return;
            }
            // No warnings gives an empty line. One warning is shown in full. With three warnings,
            // the first is shown, followed by a count of the other two that points to the report.
            WarningText = source.Warnings.Count == 0 ? ""
                : source.Warnings.Count == 1 ? source.Warnings[0]
                : source.Warnings[0] + " (and " + Format.Plural(source.Warnings.Count - 1, "more note") + " in the report)";
            // Step is set before Preview.Show, so the preview fills while it is already visible.
            Step = MailStep.Preview;
            Preview.Show(source);
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan returns to Select without any message.
            Step = MailStep.Select;
        }
        catch (Exception ex)
        {
            SelectError = "The mail could not be read: " + ex.Message;
            Step = MailStep.Select;
        }
    }

    // ---- save ----

    [RelayCommand]
    private void GoToSave()
    {
        // Coming from Preview always replaces the name with a fresh suggestion; from any other
        // step a name typed earlier is kept unless it is blank. The demo state is refreshed so the
        // Save page shows current counts.
        if (string.IsNullOrWhiteSpace(OutputName) || Step == MailStep.Preview)
        {
            OutputName = SuggestOutputName();
        }
        Licensing.RefreshDemo();
        Step = MailStep.Save;
    }

    /// <summary>
    /// For PDF, the trimmed name becomes a new folder. For PST, ".pst" is added unless the name
    /// already ends with it in any case, so "Archive" becomes "Archive.pst" and "a.PST" stays as it
    /// is. The PST name is not trimmed.
    /// </summary>
    public string OutputPath => IsPdf
        ? Path.Combine(OutputFolder, OutputName.Trim())
        : Path.Combine(OutputFolder, OutputName.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)
            ? OutputName : OutputName + ".pst");

    private string SuggestOutputName()
    {
        // Splitting on the invalid file name characters and joining the pieces removes those
        // characters. A name left empty falls back to "Mail".
        var safe = string.Concat((_source?.DisplayName ?? "Mail").Split(Path.GetInvalidFileNameChars())).Trim();
        if (safe.Length == 0)
        {
            safe = "Mail";
        }
        // PDF output is a folder named "<name> PDF" with no extension.
        var (baseName, ext) = IsPdf ? ($"{safe} PDF", "") : (safe, ".pst");
        var name = baseName + ext;
        var n = 2;
        // Counts up from 2 until no file or folder has the name, so if "Inbox.pst" exists the
        // result is "Inbox (2).pst", then "Inbox (3).pst".
        while (Exists(Path.Combine(OutputFolder, name)))
        {
            name = $"{baseName} ({n}){ext}";
            n++;
        }
        return name;
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Returns the first problem found as a message, or null if the output can be tried. The checks
    /// run in this order: folder exists, name given, name unused, not one of the sources, enough
    /// free space.
    /// </summary>
    private string? CheckOutput(string output)
    {
        if (!Directory.Exists(OutputFolder))
        {
            return "The output folder does not exist.";
        }
        if (string.IsNullOrWhiteSpace(OutputName))
        {
            return "Enter a name.";
        }
        if (Exists(output))
        {
            return IsPdf
                ? "A folder with this name already exists. Choose another name."
                : "A file with this name already exists. Choose another name.";
        }
        try
        {
            var full = Path.GetFullPath(output);
            if (Sources.Any(s => string.Equals(Path.GetFullPath(s.Path), full, StringComparison.OrdinalIgnoreCase)))
            {
                return "The output must be a new file.";
            }
            var drive = new DriveInfo(Path.GetPathRoot(full)!);
            // Only file sources are summed, so folder sources add nothing to the space estimate.
            var needed = Sources.Where(s => !s.IsFolder).Sum(s => new FileInfo(s.Path).Length);
            if (drive.AvailableFreeSpace < needed)
            {
                return $"Not enough free space on {drive.Name}: about {Format.Size(needed)} is needed.";
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return "The file name is not valid. Use letters, numbers and spaces.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Disk or permission errors while checking do not block the run; the export itself
            // then reports any real failure.
            return null; // still tried when working
        }
        return null;
    }

    /// <summary>
    /// Bound to StartCommand; the Licensing handler in the constructor re-queries it.
    /// </summary>
    private bool CanStart() => !Licensing.DemoUsedUp;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        SaveError = null;
        if (_source is null)
        {
            Step = MailStep.Select;
            return;
        }
        // The demo count is refreshed again just before starting because it may have changed since
        // the Save page opened. If the demo is used up, the method returns without any message.
        Licensing.RefreshDemo();
        if (Licensing.DemoUsedUp)
        {
            return;
        }
        var output = OutputPath;
        SaveError = CheckOutput(output);
        if (SaveError is not null)
        {
            return;
        }

        Step = MailStep.Working;
        WorkProgress = 0;
        WorkStatus = "Preparing…";
        WorkDetail = WorkTimes = "";
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _clock = Stopwatch.StartNew();
        // isDemo and source are captured before the await: the save is counted by the mode at
        // start, and the background work keeps its source even if _source is cleared later.
        var isDemo = Licensing.IsDemo;
        var source = _source;
        var progress = new Progress<ConversionProgress>(OnProgress);

        try
        {
            ConversionResult result;
            if (IsPdf)
            {
                // Licensing.ItemLimit caps the items saved per folder; items skipped by it come
                // back as SkippedByLimit.
                result = await Task.Run(() => PdfExporter.ExportAsync(source, output, new PdfExportOptions
                {
                    MaxItemsPerFolder = Licensing.ItemLimit,
                    SaveAttachments = SaveAttachments,
                    Page = new PdfPageOptions { Paper = Paper, LoadRemoteContent = LoadRemoteContent },
                }, progress, ct), ct);
            }
            else
            {
                // The PST path casts the source to IPstSource; a source that does not implement it
                // throws InvalidCastException, which the general catch below turns into a message.
                result = await Task.Run(() => PstExporter.Export((IPstSource)source, output, new MailExportOptions
                {
                    MaxItemsPerFolder = Licensing.ItemLimit,
                }, progress, ct), ct);
            }
            Result = result;
            // A demo save is recorded only after a successful export; cancelled or failed runs do
            // not use one up.
            if (isDemo)
            {
                Licensing.RecordDemoSave();
            }
            ShowResult(Result);
            Step = MailStep.Done;
        }
        catch (OperationCanceledException)
        {
            // Both outcomes return to Save with the source still open, so the user can change
            // settings and start again.
            SaveError = IsPdf
                ? "Stopped. The new folder was removed."
                : "Stopped. No output file was kept.";
            Step = MailStep.Save;
        }
        catch (Exception ex)
        {
            SaveError = "Something went wrong: " + ex.Message;
            Step = MailStep.Save;
        }
    }

    /// <summary>
    /// Stages other than Copying, or a stage with no known total, only show the stage name and
    /// leave the bar unchanged. During Copying, the percentage is capped at 100.
    /// </summary>
    private void OnProgress(ConversionProgress p)
    {
        WorkDetail = p.Folder is null ? "" : "Folder: " + p.Folder;
        if (p.ItemsTotal <= 0 || p.Stage != "Copying")
        {
            WorkStatus = p.Stage + "…";
            return;
        }
        WorkProgress = Math.Min(100, 100.0 * p.ItemsDone / p.ItemsTotal);
        var word = IsPdf ? "email" : "item";
        WorkStatus = $"Saving {word} {p.ItemsDone:N0} of {p.ItemsTotal:N0}";
        var elapsed = _clock.Elapsed;
        // The time left appears only after more than 20 items and before the last one, as the
        // average time per item times the items still to do. For example, 40 items done in 20
        // seconds out of 200 gives 0.5 × 160 = 80 seconds left.
        var left = p.ItemsDone > 20 && p.ItemsDone < p.ItemsTotal
            ? " · about " + Format.Duration(TimeSpan.FromSeconds(elapsed.TotalSeconds / p.ItemsDone * (p.ItemsTotal - p.ItemsDone))) + " left"
            : "";
        WorkTimes = $"Elapsed {Format.Duration(elapsed)}{left} · {Format.Size(p.BytesWritten)} written";
    }

    private void ShowResult(ConversionResult r)
    {
        var lines = new StringBuilder();
        lines.AppendLine(IsPdf
            ? $"{Format.Plural(r.Items, "email")} saved as PDF in {Format.Plural(r.Folders, "folder")}, with {Format.Plural(r.Attachments, "attachment file")}."
            : $"{Format.Plural(r.Items, "item")} saved in {Format.Plural(r.Folders, "folder")}, with {Format.Plural(r.Attachments, "attachment")}.");
        // The failure line appears only when at least one item failed.
        if (r.FailedItems > 0)
        {
            lines.AppendLine($"{Format.Plural(r.FailedItems, IsPdf ? "email" : "item")} could not be saved and {Format.Were(r.FailedItems)} left out (see the report).");
        }
        lines.AppendLine($"Time taken: {Format.Duration(r.Elapsed)}.");
        ResultText = lines.ToString().TrimEnd();
        // The demo banner shows only when the item cap skipped something; its text is built every
        // time.
        ResultLimited = r.SkippedByLimit > 0;
        ResultLimitText = $"Free demo: {Format.Plural(r.SkippedByLimit, IsPdf ? "more email" : "more item")} {Format.Were(r.SkippedByLimit)} not saved. "
            + Licensing.FreeSavesText + " Buy the full version to save everything.";
    }

    [RelayCommand]
    private void OpenOutputFolder()
    {
        if (Result is null)
        {
            return;
        }
        // PDF output is a folder and is opened directly; a PST is a single file and is shown in
        // Explorer.
        if (IsPdf)
        {
            Shell.Open(Result.OutputPath);
        }
        else
        {
            Shell.ShowInExplorer(Result.OutputPath);
        }
    }

    /// <summary>
    /// The header and source list are always written. The output path, summary and detailed
    /// warnings are added only once a conversion has finished and Result is set.
    /// </summary>
    public string BuildReport()
    {
        var b = new StringBuilder();
        b.AppendLine($"{Brand.FullProductName} report  {DateTime.Now:yyyy-MM-dd HH:mm}");
        foreach (var s in Sources)
        {
            b.AppendLine("Source: " + s.Path);
        }
        if (Result is { } r)
        {
            b.AppendLine("Output: " + r.OutputPath);
            b.AppendLine();
            b.AppendLine(ResultText);
            if (r.Warnings.Count > 0)
            {
                b.AppendLine();
                b.AppendLine("Details:");
                foreach (var w in r.Warnings)
                {
                    b.AppendLine("  - " + w);
                }
            }
        }
        return b.ToString();
    }

    /// <summary>
    /// Cancels any running task and disposes the source before clearing the field, so no reader is
    /// left open. Called before each scan, when going back from Preview and on StartOver.
    /// </summary>
    private void CloseSource()
    {
        _cts?.Cancel();
        _source?.Dispose();
        _source = null;
        Preview.Clear();
        WarningText = "";
    }

    /// <summary>
    /// Maps the six steps onto the four header titles: Scanning shares Select's title, Working
    /// shares Save's, and Done falls to the last.
    /// </summary>
    partial void OnStepChanged(MailStep value) => HighlightStep(value switch
    {
        MailStep.Select or MailStep.Scanning => 0,
        MailStep.Preview => 1,
        MailStep.Save or MailStep.Working => 2,
        _ => 3,
    });
}
