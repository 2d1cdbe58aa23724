/*
 * Wraps a LicenseManager and a TrialCounter into bindable state for the shell. The constructor
 * wires up HTTP activation only when the branding gives an activation URL, then reads the current
 * license. Most of the exposed texts are computed properties, not observable fields. Changing
 * License and recording or refreshing a demo save therefore both end in NotifyDemoChanged, which
 * raises change events for each derived property so bound views redraw.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BriroNor.Core.Licensing;

namespace BriroNor.UI.ViewModels;

/// <summary>
/// Demo/license state for the shell: the free-save allowance, the per-folder
/// item limit, online activation, and the buy link (a mailto).
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseManager _licenses;
    private readonly TrialCounter _trial;

    public LicenseViewModel(Branding brand, TrialCounter? trial = null)
    {
        Brand = brand;
        // With a blank activation URL the manager gets a null client.
        IActivationClient? client = string.IsNullOrWhiteSpace(brand.ActivationUrl)
            ? null
            : new HttpActivationClient(brand.ActivationUrl);
        // If the branding has no public key, a newly generated key pair supplies one, so the
        // manager always gets a Base64 SPKI string; the private half is not kept here.
        var publicKey = string.IsNullOrEmpty(brand.PublicKey)
            ? Convert.ToBase64String(LicenseManager.CreateKeyPair().publicKeySpki)
            : brand.PublicKey;
        _licenses = new LicenseManager(brand.ProductCode, publicKey,
            brand.ActivationPublicKey, brand.DataDirectory, client: client);
        // With no counter passed in, a per-PC counter is used, keyed by product code and the local
        // data directory.
        _trial = trial ?? TrialCounter.ForThisPc(brand.ProductCode, brand.LocalDataDirectory);
        License = _licenses.Current();
    }

    public Branding Brand { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDemo))]
    private LicenseStatus _license = LicenseStatus.Demo;

    /// <summary>
    /// The attribute raises IsDemo; this hook raises the rest of the texts that depend on License.
    /// </summary>
    partial void OnLicenseChanged(LicenseStatus value) => NotifyDemoChanged();

    public bool IsDemo => !License.IsLicensed;
    /// <summary>
    /// Stays false whenever a license is present, even if the trial counter is used up.
    /// </summary>
    public bool DemoUsedUp => IsDemo && _trial.IsUsedUp;
    public bool OnlineActivation => _licenses.RequiresActivation;

    public int? ItemLimit => License.ItemLimitPerFolder;

    public string FreeSavesText =>
        $"{_trial.Remaining} of {Format.Plural(_trial.FreeSaves, "free save")} left.";

    /// <summary>
    /// A license always gives the edition title. Without one, "activation needed" takes priority
    /// over "used up", which takes priority over the plain demo title.
    /// </summary>
    public string LicenseTitle =>
        !License.IsLicensed
            ? (License.NeedsActivation ? "Activation needed" : (DemoUsedUp ? "Free demo used up" : "Free demo version"))
            : $"{License.Edition} edition";

    public string LicenseText =>
        !License.IsLicensed
            ? (License.NeedsActivation
                ? "Your license is not active on this PC. Open \"Enter license key\" to activate it."
                : (DemoUsedUp
                    ? "Buy a license to save everything."
                    : FreeSavesText + " " + Brand.Tool.DemoShort))
            : "Licensed to " + License.Info.Licensee;

    public string DemoTitle => !DemoUsedUp
        ? "Free demo: " + FreeSavesText
        : "Your free saves are used up";

    public string DemoText => !DemoUsedUp
        ? Brand.Tool.DemoDescription
        : "You can still open and preview everything. To save it, buy a "
          + "license: email us and we will send your key.";

    /// <summary>
    /// Only a licensed result replaces License. A failed status goes back to the caller and the
    /// previous state is kept.
    /// </summary>
    public async Task<LicenseStatus> ActivateAsync(string key)
    {
        var status = await _licenses.ActivateAsync(key);
        if (status.IsLicensed)
            License = status;
        return status;
    }

    /// <summary>
    /// A null error means the move worked, so License is read again from the manager rather than
    /// set from a returned value.
    /// </summary>
    public async Task<string?> MoveLicenseAsync()
    {
        var error = await _licenses.MoveToAnotherPcAsync();
        if (error == null)
            License = _licenses.Current();
        return error;
    }

    public string BuyMailTo =>
        Brand.MailTo("Buy a license: " + Brand.FullProductName,
            $"Hello,\n\nI would like to buy a license for {Brand.FullProductName}.\n\n" +
            "Name:\nCompany (optional):\nEdition (Personal / Business / Technician):\n\nThank you");

    /// <summary>Counts a save against the demo allowance (no-op if licensed).</summary>
    public void RecordDemoSave()
    {
        if (!IsDemo)
            return;
        _trial.RecordSave();
        // Remaining has changed, so the save counts and titles must be raised again.
        NotifyDemoChanged();
    }

    /// <summary>Reloads the demo state (no-op if licensed).</summary>
    public void RefreshDemo()
    {
        if (!IsDemo)
            return;
        // Re-reads the counter, which may have changed outside this view model, before raising the
        // texts.
        _trial.Refresh();
        NotifyDemoChanged();
    }

    private void NotifyDemoChanged()
    {
        OnPropertyChanged(nameof(DemoUsedUp));
        // ItemLimit is included because it reads License, which can change along with the demo
        // state.
        OnPropertyChanged(nameof(ItemLimit));
        OnPropertyChanged(nameof(FreeSavesText));
        OnPropertyChanged(nameof(LicenseTitle));
        OnPropertyChanged(nameof(LicenseText));
        OnPropertyChanged(nameof(DemoTitle));
        OnPropertyChanged(nameof(DemoText));
    }
}
