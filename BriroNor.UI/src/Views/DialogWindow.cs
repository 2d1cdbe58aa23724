/*
 * Base for fixed-width dialogs. The constructor sets the title, the width, centering on the owner
 * and a height that follows the content. The static helpers build a shared layout for subclasses
 * to put into Content: a padded column, wrapped headings, muted text and a right-aligned button
 * row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;

namespace BriroNor.UI.Views;

public abstract class DialogWindow : Window
{
    protected DialogWindow(string title, double width)
    {
        Title = title;
        Width = width;
        // Only the height follows the content; the width stays at the value passed in.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        // Takes the main window's icon; without a classic desktop lifetime or a main window, the
        // icon stays null.
        Icon = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow?.Icon;
    }

    protected Button CloseButton(string text = "Close", string style = "secondary")
    {
        var button = new Button { Content = text };
        button.Classes.Add(style);
        // The handler is bound to this instance's Close, so the button belongs only in the dialog
        // that created it.
        button.Click += (_, _) => Close();
        return button;
    }

    protected static StackPanel ButtonRow(params Control[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0)
        };
        row.Children.AddRange(buttons);
        return row;
    }

    protected static StackPanel Page(params Control[] children)
    {
        var page = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        page.Children.AddRange(children);
        return page;
    }

    protected static TextBlock Heading(string text)
    {
        var block = new TextBlock { Text = text };
        block.Classes.Add("h2");
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    protected static TextBlock Muted(string text)
    {
        var block = new TextBlock { Text = text };
        block.Classes.Add("muted");
        return block;
    }
}
