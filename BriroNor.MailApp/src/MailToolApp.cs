// The shell a mail-format tool runs in. The bits that differ (the format's name, the file picker,
// where its files are found) are read off the tool itself, so one shell serves all of them.

using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using BriroNor.MailApp.ViewModels;
using BriroNor.MailApp.Views;
using BriroNor.Mail;
using BriroNor.UI;

namespace BriroNor.MailApp;

/// <summary>What a mail source has to say about itself beyond what every source says.</summary>
public interface IMailTool
{
    ToolInfo Info { get; }

    string SelectTitle { get; }
    string SelectHint { get; }
    string DropText { get; }

    /// <summary>The extension the source reads, used to filter the picker and the drop.</summary>
    (string Name, string[] Patterns) FileType { get; }

    /// <summary>Whether a folder stands for itself as a source. Otherwise only files may be picked.</summary>
    bool AcceptsFolders { get; }

    /// <summary>Notable material this source could include, or <c>null</c> when it has nothing extra to offer.</summary>
    string? Highlights { get; }

    /// <summary>Finds this format on this machine, for the places mail is picked for rather than opened into.</summary>
    IReadOnlyList<FoundLocation> FindOnThisPc();

    /// <summary>
    /// The paths are whatever was picked or dropped, and they may be several files or, when
    /// AcceptsFolders is true, folders.
    /// </summary>
    IMailSource Open(IReadOnlyList<string> paths, IProgress<Core.Conversion.ConversionProgress>? progress, CancellationToken ct);

    /// <summary>The output the tool writes; PST unless a tool says otherwise.</summary>
    MailOutput Output => MailOutput.Pst;
}

/// <summary>What a tool writes: a new PST file, or a folder of PDF files.</summary>
public enum MailOutput { Pst, Pdf }

/// <summary>One mail tool's Avalonia shell.</summary>
public class MailToolApp : Avalonia.Application
{
    private readonly IMailTool _tool;

    // 2 app constructors: one for avalonia's designer, the other for the app.
    public MailToolApp() : this(null!) { }

    public MailToolApp(IMailTool tool) => _tool = tool;

    public static int Run(string[] args, IMailTool tool)
        => AppBuilder.Configure(() => new MailToolApp(tool)).UsePlatformDetect().LogToTrace()
            .StartWithClassicDesktopLifetime(args);

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The designer's constructor gives no tool, so it gets the bare app.
        if (_tool is null)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }
        // Branding comes from the tool's own info and is applied before any window exists, so the
        // splash and main window both open with the brand theme.
        var branding = Branding.Load(_tool.Info);
        BrandTheme.Apply(this, branding);

        if (ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The view model is built before the window so that the start-up sources are already
            // loaded when the window first appears.
            var vm = new MailToolViewModel(_tool, branding, null);
            var args = desktop.Args;
            // Only start-up arguments that name an existing file or folder are added; any others,
            // such as switches or stale paths, are silently dropped.
            if (args is not null && args.Length > 0)
                vm.AddSources(args.Where(a => System.IO.File.Exists(a) || System.IO.Directory.Exists(a)));

            ToolStartup.ShowWithSplash(desktop, branding, new MailToolWindow { DataContext = vm });
        }

        base.OnFrameworkInitializationCompleted();
    }
}
