using System.Text.Json.Serialization;

namespace BriroNor.Core.Licensing;

/// <summary>What a license key grants. Encoded with tiny keys — keys are pasted and
/// stored as text, so brevity is worth something.</summary>
public sealed class LicenseInfo
{
    /// <summary>
    /// These short JSON names are the wire format of signed keys. Renaming one makes every issued
    /// key fail to parse that field.
    /// </summary>
    [JsonPropertyName("p")] public string Product { get; set; } = "";
    [JsonPropertyName("n")] public string Licensee { get; set; } = "";
    [JsonPropertyName("e")] public LicenseEdition Edition { get; set; }
    [JsonPropertyName("i")] public DateOnly Issued { get; set; }
    /// <summary>
    /// Null means no expiry; nulls are left out when written, so the key is then absent.
    /// </summary>
    [JsonPropertyName("x")] public DateOnly? Expires { get; set; }
    [JsonPropertyName("d")] public int? MaxPcs { get; set; }

    /// <summary>Random identifier for each sold copy. Activation tokens are bound to it.</summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}

/// <summary>What the activation server signs for one (license, machine) pair, using its
/// own key — verified by <see cref="LicenseManager"/> against the activation public key
/// compiled into the product. Carries a product, key and machine binding; a token lifted
/// from one machine is refused on any other because the machine id inside it won't match.</summary>
public sealed class ActivationToken
{
    /// <summary>
    /// Field names are part of the server-signed token, so they must match what the server
    /// serializes.
    /// </summary>
    [JsonPropertyName("v")] public int Version { get; set; }
    [JsonPropertyName("p")] public string Product { get; set; } = "";
    [JsonPropertyName("kid")] public string KeyId { get; set; } = "";
    [JsonPropertyName("m")] public string MachineId { get; set; } = "";
    [JsonPropertyName("t")] public string IssuedAt { get; set; } = "";
}
