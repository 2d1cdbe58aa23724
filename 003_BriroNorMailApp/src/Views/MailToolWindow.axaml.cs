using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BriroNor.MailApp.ViewModels;

namespace BriroNor.MailApp.Views;

public partial class MailToolWindow : Window
{
    public MailToolWindow()
    {
        // Loads the markup; compiled bindings expect a MailToolViewModel as DataContext.
        InitializeComponent();
    }

}
