/*
 * Checks license keys using a key pair generated per test instance. Keys are issued by signing a
 * LicenseInfo with the private half, and a LicenseManager holding the public half validates,
 * activates and stores them under a temporary directory. One test adds a second pair whose tokens
 * bind a key to a machine id. Others cover the trial counter, which keeps its save count in
 * several slots and treats a record it cannot verify as a spent allowance.
 */
using BriroNor.Core.Licensing;

namespace BriroNor.Tests;

public class LicensingTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lic").FullName;
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own freshly generated
    /// pair.
    /// </summary>
    readonly (byte[] privateKeyPkcs8, byte[] publicKeySpki) _keys = LicenseManager.CreateKeyPair();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// No activation key is passed, so activation stays off and ActivateAsync can keep a valid key
    /// without any server token; the token test builds its own manager with one.
    /// </summary>
    LicenseManager Manager() => new("EmlToPst", Convert.ToBase64String(_keys.publicKeySpki), null, _dir, machineId: "test-pc");

    /// <summary>
    /// Issues a Business key for the given product with the fixed id copy-1, which the activation
    /// tokens later refer to; passing a date in the past yields an expired key.
    /// </summary>
    string Key(string product = "EmlToPst", DateOnly? expires = null) => LicenseManager.Issue(new LicenseInfo
    {
        Product = product, Licensee = "Test", Edition = LicenseEdition.Business,
        Issued = new DateOnly(2026, 1, 1), Expires = expires, Id = "copy-1",
    }, _keys.privateKeyPkcs8);

    [Fact]
    public async Task A_key_of_the_tests_own_pair_validates_and_is_kept()
    {
        var manager = Manager();
        Assert.Same(LicenseStatus.Demo, manager.Current());
        Assert.Null(LicenseStatus.Demo.Info);
        Assert.Equal(LicenseStatus.DemoItemsPerFolder, manager.Current().ItemLimitPerFolder);

        var status = await manager.ActivateAsync(Key());
        Assert.True(status.IsLicensed, status.Error);
        Assert.Equal(LicenseEdition.Business, manager.Current().Edition);
        Assert.Null(manager.Current().ItemLimitPerFolder);
        // ReadUnverified reads the licensee straight from the key text without any manager or
        // signature check.
        Assert.Equal("Test", LicenseManager.ReadUnverified(Key())!.Licensee);
    }

    [Fact]
    public void Bad_keys_are_refused_with_their_reason()
    {
        var manager = Manager();
        var key = Key();
        // Swaps the third-last character between 'A' and 'B', so the signed text changes while the
        // key keeps its length and shape; a key ending in "QA7k" becomes "QB7k".
        var tampered = key[..^3] + (key[^3] == 'A' ? 'B' : 'A') + key[^2..];

        Assert.Equal("This is not a valid license key.", manager.Validate("hello").Error);
        Assert.Equal("This license key is not genuine.", manager.Validate(tampered).Error);
        Assert.Equal("This key belongs to a different product.", manager.Validate(Key("MboxToPst")).Error);
        Assert.Equal("This license expired on 2020-05-01.", manager.Validate(Key(expires: new DateOnly(2020, 5, 1))).Error);
        // A key naming the right product but signed by an unrelated pair is reported as not
        // genuine, the same as a tampered key.
        var other = LicenseManager.CreateKeyPair();
        Assert.Equal("This license key is not genuine.",
            manager.Validate(LicenseManager.Issue(new LicenseInfo { Product = "EmlToPst" }, other.privateKeyPkcs8)).Error);
    }

    [Fact]
    public async Task An_activating_product_keeps_nothing_without_a_matching_token()
    {
        // With an activation public key given, a valid key alone is not enough: the manager also
        // needs a token signed by this second pair.
        var server = LicenseManager.CreateKeyPair();
        var manager = new LicenseManager("EmlToPst", Convert.ToBase64String(_keys.publicKeySpki),
            Convert.ToBase64String(server.publicKeySpki), _dir, machineId: "test-pc");

        var status = await manager.ActivateAsync(Key());
        Assert.False(status.IsLicensed);
        Assert.Equal("Activation is not configured.", status.Error);
        Assert.Same(LicenseStatus.Demo, manager.Current());
        Assert.Equal("No license is installed.", await manager.MoveToAnotherPcAsync());

        // The key and token are written straight into the store directory under the file names the
        // manager reads, with no server involved.
        File.WriteAllText(Path.Combine(_dir, "license.key"), Key());
        File.WriteAllText(Path.Combine(_dir, "activation.token"), LicenseManager.IssueToken(
            new ActivationToken { Product = "EmlToPst", KeyId = "copy-1", MachineId = "other-pc" }, server.privateKeyPkcs8));
        // A token issued for another machine id leaves the key installed but marked as needing
        // activation.
        Assert.True(manager.Current().NeedsActivation);
        File.WriteAllText(Path.Combine(_dir, "activation.token"), LicenseManager.IssueToken(
            new ActivationToken { Product = "EmlToPst", KeyId = "copy-1", MachineId = "test-pc" }, server.privateKeyPkcs8));
        Assert.True(manager.Current().IsLicensed);
    }

    [Fact]
    public void The_trial_counter_counts_saves_across_slots()
    {
        // Both slots carry the count, so losing the record in one can be recovered from the other.
        var slots = new[] { new MemoryTrialSlot(), new MemoryTrialSlot() };
        var counter = new TrialCounter("EmlToPst", "test-pc", slots);
        // The allowance is three saves, so two recorded saves leave one.
        Assert.Equal(3, counter.Remaining);
        counter.RecordSave();
        counter.RecordSave();
        Assert.Equal(1, counter.Remaining);

        // After the first slot is cleared, a new counter takes the count of 2 from the remaining
        // slot and writes it back into the cleared one.
        slots[0].Record = null;
        var again = new TrialCounter("EmlToPst", "test-pc", slots);
        Assert.Equal(2, again.Used);
        Assert.NotNull(slots[0].Record);
        again.RecordSave();
        Assert.True(again.IsUsedUp);
    }

    [Fact]
    public void A_record_whose_seal_fails_spends_the_allowance_and_a_foreign_one_is_ignored()
    {
        var slot = new MemoryTrialSlot();
        var counter = new TrialCounter("EmlToPst", "test-pc", [slot]);
        counter.RecordSave();
        // The record splits on dots; the next lines keep its second and fourth fields and change
        // the rest.
        var parts = slot.Record!.Split('.');

        // Resetting the third field to 0 while keeping the other fields breaks the seal, and a
        // broken seal counts as the whole allowance spent, not as zero.
        Assert.True(new TrialCounter("EmlToPst", "test-pc", [new MemoryTrialSlot { Record = $"T1.{parts[1]}.0.{parts[3]}" }]).IsUsedUp);
        // A record with too few fields is likewise taken as used up.
        Assert.True(new TrialCounter("EmlToPst", "test-pc", [new MemoryTrialSlot { Record = "T1.5" }]).IsUsedUp);
        // The same valid record read under another machine id counts as nothing used, so records
        // are tied to the machine they were made on.
        Assert.Equal(0, new TrialCounter("EmlToPst", "other-pc", [new MemoryTrialSlot { Record = slot.Record }]).Used);
    }
}
