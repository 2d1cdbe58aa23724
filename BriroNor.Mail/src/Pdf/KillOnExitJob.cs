/*
 * Ties a started browser process to a Windows job object that kills its processes when the job's
 * last handle closes. TryAssign returns null off Windows or when any step fails, closing a
 * half-made job first. Otherwise the caller keeps the returned object, and either disposing it or
 * the system closing the handle when this process ends stops the browser.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BriroNor.Mail.Pdf;

/// <summary>A Windows job object that ends the browser when this process ends, however it
/// ends. Elsewhere there is none, and the browser is stopped by the renderer alone.</summary>
internal sealed class KillOnExitJob : IDisposable
{
    readonly IntPtr _handle;

    KillOnExitJob(IntPtr handle) => _handle = handle;

    public static IDisposable? TryAssign(Process browser)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var handle = CreateJobObjectW(IntPtr.Zero, null);
        if (handle == IntPtr.Zero) return null;
        // JOBOBJECT_EXTENDED_LIMIT_INFORMATION with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE.
        var info = new byte[IntPtr.Size == 8 ? 144 : 112];
        BitConverter.GetBytes(0x2000).CopyTo(info, 16);
        // The limit is set before the browser joins the job. If either step fails, the job handle
        // is closed so none stays open.
        if (!SetInformationJobObject(handle, 9, info, info.Length) || !AssignProcessToJobObject(handle, browser.Handle))
        {
            CloseHandle(handle);
            return null;
        }
        return new KillOnExitJob(handle);
    }

    public void Dispose() => CloseHandle(_handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateJobObjectW(IntPtr attributes, string? name);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetInformationJobObject(IntPtr job, int infoClass, byte[] info, int length);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);
}
