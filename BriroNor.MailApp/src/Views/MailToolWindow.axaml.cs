/*
 * Collects mail source paths from file pickers, folder pickers or drag-and-drop and passes them to
 * the view model taken from DataContext. Choosing the output folder and saving the report also go
 * through pickers, and each handler writes its result back into view model properties. A picked or
 * dropped item with no local path is discarded, because TryGetLocalPath returns null and
 * OfType<string> filters it out.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using BriroNor.MailApp.ViewModels;
using BriroNor.UI.Views;

namespace BriroNor.MailApp.Views;

public partial class MailToolWindow : Window
{
    /// <summary>
    /// The cast runs on every access, so DataContext must hold a MailToolViewModel before any
    /// handler fires, or this throws.
    /// </summary>
    private MailToolViewModel Vm => (MailToolViewModel)DataContext!;

    public MailToolWindow()
    {
        InitializeComponent();
        DropZone.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        DropZone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropZone.Classes.Remove("dragover"));

        // Drop is handled on the whole window, not only on DropZone, so files dropped anywhere in
        // the window are accepted.
        AddHandler(DragDrop.DropEvent, OnDrop);
        DragDrop.SetAllowDrop(this, true);
    }

    // ----- input ----------------------------------------------------------

    private async void OnAddFilesClick(object? sender, RoutedEventArgs e)
    {
        // FileType splits into the filter's display name and its patterns, and the All filter is
        // added after it as a fallback.
        var (name, patterns) = Vm.Tool.FileType;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Vm.Tool.SelectTitle,
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType(name) { Patterns = patterns }, FilePickerFileTypes.All]
        });

        Vm.AddSources(files.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    private async void OnAddFolderClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Vm.Tool.SelectTitle,
            AllowMultiple = true
        });

        Vm.AddSources(folders.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = DragDropEffects.Copy;
        DropZone.Classes.Add("dragover");
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        DropZone.Classes.Remove("dragover");
        // The dragover highlight is cleared first, so it also goes away when the view model is not
        // in its select state and the drop is ignored.
        if (!Vm.IsSelect) return;

        var files = e.DataTransfer.TryGetFiles();
        if (files is not null)
            Vm.AddSources(files.Select(f => f.TryGetLocalPath()).OfType<string>());

        e.Handled = true;
    }

    // ----- output ---------------------------------------------------------

    private async void OnChooseFolderClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Vm.IsPdf ? "Create the PDF folder in" : "Save the new PST in",
            AllowMultiple = false
        });

        // Only the first chosen folder is used, and only if it has a local path.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } dir)
            Vm.OutputFolder = dir;
    }

    private async void OnSaveReportClick(object? sender, RoutedEventArgs e)
    {
        // A cancelled dialog returns null, and the null-conditional check below then writes
        // nothing.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save report",
            SuggestedFileName = Path.GetFileNameWithoutExtension(Vm.Result?.OutputPath ?? "report") + " report.txt",
            DefaultExtension = "txt"
        });

        try
        {
            // Clearing the old error first means a successful retry removes the previous message.
            Vm.SaveError = null;
            if (file?.TryGetLocalPath() is { } path)
                await File.WriteAllTextAsync(path, Vm.BuildReport());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Vm.SaveError = "The report could not be saved: " + ex.Message;
        }
    }

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        await new LicenseWindow(Vm.Licensing).ShowDialog(this);
    }
}
