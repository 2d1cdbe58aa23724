/*
 * Checks the unlicensed demo path. First, a licence view model refuses a key signed by a pair the
 * product cannot verify. Next, a licence manager stores nothing when the activation server
 * refuses. Last, the mail tool caps each folder at 25 items for three saves, after which its trial
 * counter blocks a fourth. Each test instance gets its own temporary directory, and Dispose
 * deletes it with everything in it.
 */
using BriroNor.Core.Licensing;
using BriroNor.MailApp.ViewModels;
using BriroNor.Stubs;
using BriroNor.UI.ViewModels;

namespace BriroNor.Tests;

/// <summary>The demo allowance and the licence dialog's view model, behind the product's check.</summary>
public class DemoTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("demo").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task A_key_the_product_cannot_verify_is_refused_and_the_demo_stays()
    {
        var brand = AppTests.Brand(AppTests.Tools[1], _dir);
        // A new, empty trial slot means nothing is used yet, so the licence model starts in demo
        // mode with the full allowance.
        var licensing = new LicenseViewModel(brand, new TrialCounter("eml", "test-pc", [new MemoryTrialSlot()]));
        // The key is signed with a pair made here rather than the product's own, so the product
        // cannot verify it and activation must fail as not genuine.
        var ownPair = LicenseManager.CreateKeyPair();
        var key = LicenseManager.Issue(new LicenseInfo { Product = "eml", Licensee = "Test", Edition = LicenseEdition.Personal }, ownPair.privateKeyPkcs8);

        var status = await licensing.ActivateAsync(key);
        Assert.Equal("This license key is not genuine.", status.Error);
        Assert.True(licensing.IsDemo);
        Assert.Equal(25, licensing.ItemLimit);
        // With no licence stored, moving the licence to another PC reports that none is installed
        // instead of failing.
        Assert.Equal("No license is installed.", await licensing.MoveLicenseAsync());
        Assert.Contains("mailto:support@example.com?subject=Buy%20a%20license", licensing.BuyMailTo);
    }

    [Fact]
    public async Task Online_activation_reports_the_servers_refusal_and_stores_nothing()
    {
        using var server = new ActivationServer();
        var keys = LicenseManager.CreateKeyPair();
        var activation = LicenseManager.CreateKeyPair();
        var manager = new LicenseManager("eml", Convert.ToBase64String(keys.publicKeySpki),
            Convert.ToBase64String(activation.publicKeySpki), _dir, new HttpActivationClient(server.Url), "test-pc");
        var key = LicenseManager.Issue(new LicenseInfo { Product = "eml", Licensee = "Test", Id = "copy-1" }, keys.privateKeyPkcs8);

        var status = await manager.ActivateAsync(key);
        Assert.False(status.IsLicensed);
        // The manager hands the server's refusal text back unchanged as its error.
        Assert.Equal(ActivationServer.Refusal, status.Error);
        // The directory given to the manager as its store stays empty: a refused activation writes
        // neither a key nor a token.
        Assert.Empty(Directory.GetFiles(_dir));
        Assert.Same(LicenseStatus.Demo, manager.Current());
    }

    [Fact]
    public async Task The_demo_saves_25_items_a_folder_three_times_then_refuses()
    {
        var mail = Directory.CreateDirectory(Path.Combine(_dir, "Mail", "Inbox")).FullName;
        // Thirty mails in one folder is five more than the demo's per-folder limit of 25, so every
        // save keeps 25 and skips 5.
        for (int i = 0; i < 30; i++)
            File.WriteAllText(Path.Combine(mail, $"{i}.eml"), $"From: a@example.com\r\nSubject: Mail {i}\r\n\r\nBody\r\n");
        var slots = new[] { new MemoryTrialSlot(), new MemoryTrialSlot() };
        var trial = new TrialCounter("eml", "test-pc", slots);
        var tool = AppTests.Tools[1];
        // The temp directory itself is the output folder, so the PST files of all saves can be
        // counted there at the end.
        var vm = new MailToolViewModel(tool, AppTests.Brand(tool, _dir), trial) { OutputFolder = _dir };

        // One full pass of the tool: start over, add the parent of the Inbox folder as source,
        // scan, go to the save step and start saving.
        async Task Save()
        {
            vm.StartOverCommand.Execute(null);
            vm.AddSources([Path.GetDirectoryName(mail)!]);
            await vm.ScanCommand.ExecuteAsync(null);
            vm.GoToSaveCommand.Execute(null);
            await vm.StartCommand.ExecuteAsync(null);
        }

        // Each of the three allowed saves must finish, hit the limit and raise the trial counter
        // by exactly one.
        for (int save = 1; save <= 3; save++)
        {
            await Save();
            Assert.True(vm.IsDone, vm.SaveError);
            Assert.Equal(25, vm.Result!.Items);
            Assert.Equal(5, vm.Result.SkippedByLimit);
            Assert.True(vm.ResultLimited);
            Assert.Equal(save, trial.Used);
        }
        Assert.True(vm.Licensing.DemoUsedUp);
        Assert.Equal("Free demo used up", vm.Licensing.LicenseTitle);
        Assert.False(vm.StartCommand.CanExecute(null));

        // A fourth save is refused: the view model stays on the save step and no fourth PST
        // appears beside the earlier three.
        await Save();
        Assert.True(vm.IsSave);
        Assert.Equal(3, Directory.GetFiles(_dir, "*.pst").Length);
    }
}
