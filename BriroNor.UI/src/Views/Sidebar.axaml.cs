/*
 * Code-behind for a sidebar whose buttons open license and about dialogs modally over the hosting
 * window, passing them services from the shell view model set as its DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BriroNor.UI.ViewModels;

namespace BriroNor.UI.Views;

public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Assumes the DataContext is a ToolShellViewModel; any other type makes the cast throw.
    /// </summary>
    private ToolShellViewModel Vm => (ToolShellViewModel)DataContext!;

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        // ShowDialog needs an owner window, so if the control has no Window as its top level,
        // nothing opens.
        if (TopLevel.GetTopLevel(this) is Window window)
            await new LicenseWindow(Vm.Licensing).ShowDialog(window);
    }

    private async void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
            await new AboutWindow(Vm.Brand).ShowDialog(window);
    }
}
