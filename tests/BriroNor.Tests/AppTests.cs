/*
 * Runs the mail tools' shared window and view model on Avalonia's headless platform. Each of the
 * four tools is created by reflection from its program's assembly. Tests that touch controls run
 * on the session's UI thread through Session.Dispatch, while the wizard tests drive the view model
 * directly. Each test works in a temp folder of its own, which Dispose removes. Brands are built
 * in code, so no branding asset is read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.VisualTree;
using BriroNor.Core.Licensing;
using BriroNor.Core.Messaging;
using BriroNor.Core.Preview;
using BriroNor.MailApp;
using BriroNor.MailApp.ViewModels;
using BriroNor.MailApp.Views;
using BriroNor.UI;
using BriroNor.UI.ViewModels;

namespace BriroNor.Tests;

/// <summary>The programs' shared app, run headless.</summary>
public class AppTests : IDisposable
{
    /// <summary>
    /// Builds the tool through a non-public constructor; a missing program or type throws.
    /// </summary>
    internal static IMailTool Tool(string program, string type) =>
        (IMailTool)Activator.CreateInstance(Type.GetType($"{type}, {program}", throwOnError: true)!, nonPublic: true)!;

    /// <summary>
    /// Tests pick tools by position: 0 is the OLM tool and 1 the EML tool.
    /// </summary>
    internal static readonly IMailTool[] Tools =
    [
        Tool("OlmToPst", "BriroNor.Tools.OlmToPst.OlmTool"),
        Tool("EmlToPst", "BriroNor.Tools.EmlToPst.EmlTool"),
        Tool("EmailToPdf", "BriroNor.Tools.EmailToPdf.EmailPdfTool"),
        Tool("MboxToPst", "BriroNor.Tools.MboxToPst.MboxTool"),
    ];

    /// <summary>The EML tool's app, as Program.Main builds it, on the headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure(() => new MailToolApp(Tools[1])).UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// StartNew finds the app through this class's BuildAvaloniaApp, so these tests share one
    /// headless app running the EML tool.
    /// </summary>
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(AppTests));

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("app").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Built in code rather than by Load, so AccentColor keeps its default and the data folders sit
    /// inside the test folder.
    /// </summary>
    internal static Branding Brand(IMailTool tool, string dir) => new()
    {
        Tool = tool.Info, SupportEmail = "support@example.com", Website = "https://www.example.com/",
        DataDirectory = Path.Combine(dir, "data"), LocalDataDirectory = Path.Combine(dir, "local"),
    };

    [Fact]
    public Task Each_programs_window_opens_with_the_resources_and_styles_it_names() => Session.Dispatch(() =>
    {
        var app = Application.Current!;
        foreach (var tool in Tools)
        {
            var vm = new MailToolViewModel(tool, Brand(tool, _dir), new TrialCounter(tool.Info.Id, "test-pc", [new MemoryTrialSlot()]));
            var window = new MailToolWindow { DataContext = vm };
            window.Show();
            Assert.True(vm.IsSelect);
            var primary = window.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("primary"));
            // The first button with the "primary" class must be painted in the colour of the
            // AccentBrush resource.
            Assert.Equal(((ISolidColorBrush)app.Resources["AccentBrush"]!).Color, ((ISolidColorBrush)primary.Background!).Color);
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == tool.SelectTitle);
            window.Close();
        }
    }, CancellationToken.None);

    [Fact]
    public async Task The_wizard_goes_from_select_to_done_for_a_PST_tool()
    {
        var mail = Path.Combine(_dir, "Mail");
        Directory.CreateDirectory(Path.Combine(mail, "Inbox"));
        for (int i = 0; i < 3; i++)
            File.WriteAllText(Path.Combine(mail, "Inbox", $"{i}.eml"), $"From: a@example.com\r\nSubject: Mail {i}\r\n\r\nBody {i}\r\n");
        var tool = Tools[1];
        var vm = new MailToolViewModel(tool, Brand(tool, _dir), new TrialCounter("eml", "test-pc", [new MemoryTrialSlot()]));

        // The missing path is dropped, so only the mail folder stays as a source.
        vm.AddSources([mail, Path.Combine(_dir, "missing")]);
        Assert.Single(vm.Sources);
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.True(vm.IsPreview, vm.SelectError);
        Assert.Equal("1 folder · 3 items", vm.Preview.Summary);

        vm.OutputFolder = _dir;
        vm.GoToSaveCommand.Execute(null);
        // The suggested output name is the source folder's name with ".pst" added.
        Assert.Equal("Mail.pst", vm.OutputName);
        await vm.StartCommand.ExecuteAsync(null);
        Assert.True(vm.IsDone, vm.SaveError);
        Assert.Equal(3, vm.Result!.Items);
        // The finished run has used one of the three free saves.
        Assert.Contains("2 of 3 free saves left", vm.Licensing.LicenseText);
        using (var pst = PstFile.Open(Path.Combine(_dir, "Mail.pst")))
            Assert.Equal(3, pst.EnumerateFolders().Sum(f => f.ContentCount));
        Assert.Contains("Output: " + Path.Combine(_dir, "Mail.pst"), vm.BuildReport());

        // Starting over returns to the select step and clears the sources.
        vm.StartOverCommand.Execute(null);
        Assert.True(vm.IsSelect);
        Assert.Empty(vm.Sources);
    }

    [Fact]
    public async Task The_select_step_refuses_what_the_tool_cannot_read()
    {
        var empty = Directory.CreateDirectory(Path.Combine(_dir, "Empty")).FullName;
        var olm = new MailToolViewModel(Tools[0], Brand(Tools[0], _dir), new TrialCounter("olm", "test-pc", [new MemoryTrialSlot()]));
        olm.AddSources([empty]);
        // The OLM tool refuses a folder as soon as it is added, so nothing is kept.
        Assert.Equal("Please choose files, not a folder.", olm.SelectError);
        Assert.Empty(olm.Sources);

        var eml = new MailToolViewModel(Tools[1], Brand(Tools[1], _dir), new TrialCounter("eml", "test-pc", [new MemoryTrialSlot()]));
        // The EML tool takes the folder; only the scan finds it empty, and the wizard stays on the
        // select step.
        eml.AddSources([empty]);
        await eml.ScanCommand.ExecuteAsync(null);
        Assert.True(eml.IsSelect);
        Assert.StartsWith("No mail was found in what you selected.", eml.SelectError);
    }

    /// <summary>A store whose listings wait until the test lets them go.</summary>
    sealed class HeldSource(IPreviewSource inner) : IPreviewSource
    {
        /// <summary>
        /// GetItems blocks on this until the test sets it, so every listing requested in the
        /// meantime is still pending.
        /// </summary>
        public readonly ManualResetEventSlim Go = new();
        public PreviewFolder RootFolder => inner.RootFolder;
        public List<PreviewItem> GetItems(uint folderId, int max = 5000, CancellationToken ct = default) { Go.Wait(); return inner.GetItems(folderId, max, ct); }
        public PreviewDetail GetDetail(uint itemId) => inner.GetDetail(itemId);
    }

    [Fact]
    public Task A_folder_chosen_again_while_it_is_still_listed_shows_its_items_once() => Session.Dispatch(async () =>
    {
        var path = PstWriterTests.WriteSample(3);
        try
        {
            using var session = PreviewSession.OpenForConversion(path);
            var source = new HeldSource(session);
            var preview = new PreviewViewModel();
            preview.Show(source);
            var inbox = preview.SelectedFolder!;
            // Work and then Inbox are chosen while listings are held, so those listings complete
            // only after the selection has moved on.
            preview.SelectedFolder = inbox.Children.Single(f => f.Name == "Work");
            preview.SelectedFolder = inbox;
            source.Go.Set();
            while (preview.ItemsHeader.EndsWith("loading…")) await Task.Delay(20);
            await Task.Delay(300);
            // Inbox's three items appear once, with nothing added from Work or from a repeated
            // listing.
            Assert.Equal("Inbox · 3 items", preview.ItemsHeader);
            Assert.Equal(3, preview.Items.Count);
            return true;
        }
        finally { File.Delete(path); }
    }, CancellationToken.None);
}
