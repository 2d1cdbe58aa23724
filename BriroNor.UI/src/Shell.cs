using System.ComponentModel;
using System.Diagnostics;

namespace BriroNor.UI;

/// <summary>Hands links, folders and files to the system.</summary>
public static class Shell
{
    public static void Open(string urlOrPath)
    {
        try { Process.Start(new ProcessStartInfo(urlOrPath) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }

    /// <summary>Shows the file selected in its folder; elsewhere than Windows, opens the folder.</summary>
    public static void ShowInExplorer(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            Open(Path.GetDirectoryName(path) ?? path);
            return;
        }
        try { Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose(); }
        catch (Win32Exception) { }
    }
}
