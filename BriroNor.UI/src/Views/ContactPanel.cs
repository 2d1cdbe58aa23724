/*
 * Builds a card holding an "Email us" button, which hands the given mailto link to the system,
 * beside the support address shown as text.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace BriroNor.UI.Views;

/// <summary>The "email us" block of the licence and help dialogs.</summary>
public static class ContactPanel
{
    public static Control For(Branding brand, string mailTo)
    {
        var email = new Button { Content = "Email us" };
        email.Classes.Add("primary");
        // The caller builds the link, so each dialog sets its own subject and body.
        email.Click += (_, _) => Shell.Open(mailTo);
        var address = new TextBlock { Text = brand.SupportEmail, VerticalAlignment = VerticalAlignment.Center };
        address.Classes.Add("muted");
        var panel = new Border { Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { email, address } } };
        panel.Classes.Add("card");
        return panel;
    }
}
