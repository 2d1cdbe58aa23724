using System.Text;
using Microsoft.Win32;

namespace BriroNor.Core.Licensing;

/// <summary>A stable, anonymous machine fingerprint for license activation. Derived from
/// the OS install id, never a MAC or serial, and scoped per product. The raw id never
/// leaves the device — only a non-reversible digest is used.</summary>
public static class MachineIdentity
{
    public static string ForProduct(string product)
    {
        // Both parts are lowercased, so product-name case never changes the id.
        var raw = RawMachineId() + "|" + product.ToLowerInvariant();
        var digest = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("brironor-machine|" + raw.ToLowerInvariant()));
        // The first 18 bytes of the digest become a 24-character base64url id.
        return Base64Url.Encode(digest.AsSpan(0, 18));
    }

    private static string RawMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // An empty or missing MachineGuid falls back to the host name, which is less
                // stable: renaming the PC changes the id and invalidates its activation.
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0) return guid;
            }
        }
        catch (Exception)
        {
            // fall through to the hostname fallback
        }
        return Environment.MachineName;
    }
}
