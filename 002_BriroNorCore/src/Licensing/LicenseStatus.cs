using System.Text.Json.Serialization;

namespace BriroNor.Core.Licensing;

/// <summary>
/// Editions are written by member name, so renaming a member breaks licenses already stored.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LicenseEdition>))]
public enum LicenseEdition { Community, Standard, Professional, Trial }

/// <summary>
/// These short JSON names are the stored format; changing one orphans existing data.
/// </summary>
public sealed class LicenseInfo
{
    [JsonPropertyName("p")]
    public string  Product  { get; set; } = "";
    [JsonPropertyName("e")]
    public LicenseEdition Edition { get; set; } = LicenseEdition.Community;
    [JsonPropertyName("n")]
    public string  Licensee { get; set; } = "";
    [JsonPropertyName("i")]
    public DateOnly Issued  { get; set; }

    /// <summary>
    /// Null means no expiry; nulls are left out when written, so the key is then absent.
    /// </summary>
    [JsonPropertyName("x")]
    public DateOnly? Expires { get; set; }

    [JsonPropertyName("d")]
    public int? MaxPcs { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; }
}

internal sealed class ActivationToken
{
    [JsonPropertyName("v")]   public int Version { get; set; } = 1;
    [JsonPropertyName("p")]   public string Product { get; set; } = "";
    [JsonPropertyName("kid")] public string KeyId { get; set; } = "";
    [JsonPropertyName("m")]   public string MachineId { get; set; } = "";
    [JsonPropertyName("t")]   public string IssuedAt { get; set; } = "";
}
