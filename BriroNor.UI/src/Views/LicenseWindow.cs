/*
 * Builds the license dialog from a LicenseViewModel. The constructor picks one page, purchase or
 * licensed, from the license state at that moment, and the window keeps that page for its
 * lifetime. Both pages share one status line. The button handlers update it through ShowStatus
 * while they await activation or license release on the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using BriroNor.UI.ViewModels;

namespace BriroNor.UI.Views;

/// <summary>The license dialog: shows the license status and buy page, or (licensed) the edition.</summary>
public sealed class LicenseWindow : DialogWindow
{
    private readonly LicenseViewModel _vm;
    /// <summary>
    /// Created before either page so that the chosen page can place it; it stays hidden until the
    /// first ShowStatus call.
    /// </summary>
    private readonly TextBlock _status;

    public LicenseWindow(LicenseViewModel vm) : base("License", 540)
    {
        _vm = vm;
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        // The page is not rebuilt after activating or moving the license; only the status text
        // reports the change.
        Content = vm.License.IsLicensed ? LicensedPage() : PurchasePage();
    }

    private Control PurchasePage()
    {
        var brand = _vm.Brand;
        var box = new TextBox
        {
            PlaceholderText = "Paste your license key here (it starts with PK1.)",
            TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, Height = 72
        };
        var activate = new Button { Content = "Activate" };
        activate.Classes.Add("primary");
        activate.Click += async (_, _) =>
        {
            // The key box and button are locked during the await so the same key cannot be
            // submitted twice.
            activate.IsEnabled = box.IsEnabled = false;
            ShowStatus("Checking your license…");
            // A null box text is sent as an empty string.
            var result = await _vm.ActivateAsync(box.Text ?? "");
            if (result.IsLicensed)
                ShowStatus($"Activated: {result.Edition} edition for {result.Info!.Licensee}. Thank you!", "success");
            else
                ShowStatus(result.Error ?? "This license key could not be activated.", "error");
            // Re-enabled only on failure, so a successful activation leaves the form locked.
            activate.IsEnabled = box.IsEnabled = !result.IsLicensed;
        };

        var page = Page(
            Heading("Get the full version"),
            Muted("The full version saves every item of every folder, with no limits. To buy a license, email us and we will reply with your license key."),
            ContactPanel.For(brand, _vm.BuyMailTo));
        // The prices link appears only when the brand has a non-blank buy URL.
        if (!string.IsNullOrWhiteSpace(brand.BuyUrl))
        {
            var price = new Button { Content = "See prices and editions on " + brand.WebsiteHost };
            price.Classes.Add("link");
            price.Padding = new Thickness(0);
            price.Click += (_, _) => Shell.Open(brand.BuyUrl);
            page.Children.Add(price);
        }
        // The divider's brush comes from the LineBrush application resource; if that resource is
        // missing, the divider has no background.
        page.Children.AddRange(new Control[]
        {
            new Border { Height = 1, Background = Application.Current?.FindResource("LineBrush") as IBrush,
                         Margin = new Thickness(0, 6) },
            new TextBlock { Text = "Already have a license key?", FontWeight = FontWeight.SemiBold },
            box,
            _status,
            Muted(_vm.OnlineActivation
                ? "Activation needs the internet once. Each license works on one PC; you can move it to a new PC at any time."
                : "No internet connection or account is needed."),
            ButtonRow(CloseButton("Close"), activate)
        });
        return page;
    }

    private Control LicensedPage()
    {
        var licensed = _vm.License;
        var page = Page(
            Heading($"{licensed.Edition} edition"),
            new TextBlock { Text = $"Licensed to {licensed.Info!.Licensee}", TextWrapping = TextWrapping.Wrap },
            Muted("Thank you for buying. Everything is unlocked on this PC."));
        // Without online activation, the move option is not offered and the page ends with a
        // single primary Close button.
        if (!_vm.OnlineActivation)
        {
            page.Children.Add(ButtonRow(CloseButton("Close", "primary")));
            return page;
        }

        var move = new Button { Content = "Move license to another PC" };
        move.Classes.Add("secondary");
        move.Click += async (_, _) =>
        {
            move.IsEnabled = false;
            ShowStatus("Releasing the license from this PC…");
            var error = await _vm.MoveLicenseAsync();
            // A null error means the release succeeded, and the button then stays disabled; after
            // an error it is re-enabled for another try.
            if (error is null)
                ShowStatus("Done. This PC is back to the demo version; activate the same key on your other PC.", "success");
            else
            {
                ShowStatus(error, "error");
                move.IsEnabled = true;
            }
        };
        page.Children.AddRange(new Control[]
        {
            Muted("To use the license on a new PC, move it first: this PC goes back to the demo version " +
                  "and the key can then be activated on the other PC."),
            _status,
            ButtonRow(move, CloseButton())
        });
        return page;
    }

    /// <summary>
    /// Exactly one of the success, error or muted classes is set; a null style, as for the progress
    /// messages, gives muted.
    /// </summary>
    private void ShowStatus(string text, string? style = null)
    {
        _status.Text = text;
        _status.Classes.Set("success", style == "success");
        _status.Classes.Set("error", style == "error");
        _status.Classes.Set("muted", style is null);
        _status.IsVisible = true;
    }
}
