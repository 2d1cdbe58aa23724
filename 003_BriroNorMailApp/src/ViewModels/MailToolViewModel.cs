using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BriroNor.Mail.Services;
using BriroNor.MailApp.Views;
using BriroNor.UI.Services;
using BriroNor.UI.ViewModels;
namespace BriroNor.MailApp.ViewModels;
public enum MailPhase { Home, Scanning, Converting, Done, Error }
public partial class MailToolViewModel : ViewModelBase
{
    private readonly MailMachine _machine = new();
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// The app starts on the home page, where files are added before any scan or conversion.
    /// </summary>
    [ObservableProperty] private MailPhase _phase = MailPhase.Home;
    public ObservableCollection<SourceEntry> Adding { get; } = new();
    public ObservableCollection<string> Sources { get; } = new();
    public ObservableCollection<string> Diagnostics { get; } = new();
    public ObservableCollection<FoundLocation> Found { get; } = new();
    public ObservableCollection<string> PaperSizes { get; } = new(PaperSizeProfiles.Names());
    /// <summary>
    /// The default output folder sits under the user's Documents folder. The user can change it on
    /// the options page.
    /// </summary>
    [ObservableProperty] private string _outputPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BriroNor Mail");
    [ObservableProperty] private bool _saveAttachments = true;
    /// <summary>
    /// Must match one of the PaperSizes names, or the combo box shows nothing selected.
    /// </summary>
    [ObservableProperty] private string _paperSize = "A4";
    /// <summary>
    /// Stays off by default, because loading online pictures can tell senders that the email was
    /// opened. Pictures inside the email are kept either way.
    /// </summary>
    [ObservableProperty] private bool _loadRemoteImages;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressHeadline = "";
    [ObservableProperty] private string _progressLine = "";
    [ObservableProperty] private string _doneHeadline = "";
    [ObservableProperty] private string _doneDetail = "";
    [ObservableProperty] private string _errorMessage = "";
    private LicenseStatus _lastStatus = new(1, 1, null);
    private DirectorySourceScanner? _scanner;
    public AppRunResult? LastRun { get; private set; }
    public string? LastOutputPath { get; private set; }
    public static string Version => MailApp.Version;
}
