using System.Threading;
using System.Threading.Tasks;

namespace BriroNor.Core.Licensing;

/// <summary>Activates and deactivates a license key for one machine.</summary>
public interface IActivationClient
{
    /// <summary>
    /// The returned string is passed on untouched; its format is set by the implementation.
    /// </summary>
    Task<string> ActivateAsync(string key, string machineId, string machineName, string product, CancellationToken ct);

    /// <summary>
    /// The product must match the value given to ActivateAsync for the same key and machine.
    /// </summary>
    Task DeactivateAsync(string key, string machineId, string product, CancellationToken ct);
}
