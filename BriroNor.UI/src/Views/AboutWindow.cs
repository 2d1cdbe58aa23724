/*
 * Builds the help dialog from top to bottom: product name, version, description, and a contact
 * panel. The panel's email opens with the product in its subject and the version already in its
 * body. Last comes a link-styled button labelled with the website's host that opens the full
 * website.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace BriroNor.UI.Views;

/// <summary>Help and support: what the tool does, its version, the website and how to reach us.</summary>
public sealed class AboutWindow : DialogWindow
{
    public AboutWindow(Branding brand) : base("Help and support", 520)
    {
        var website = new Button { Content = brand.WebsiteHost, Padding = new Avalonia.Thickness(0) };
        website.Classes.Add("link");
        website.Click += (_, _) => Shell.Open(brand.Website);
        Content = Page(
            Heading(brand.FullProductName),
            Muted("Version " + Branding.Version),
            new TextBlock { Text = brand.Tool.Description, TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = "Questions or problems? Write to us and we will help.", FontWeight = FontWeight.SemiBold },
            ContactPanel.For(brand, brand.MailTo("Support: " + brand.FullProductName, $"Version {Branding.Version}\n\n")),
            website,
            ButtonRow(CloseButton("Close", "primary")));
    }
}
