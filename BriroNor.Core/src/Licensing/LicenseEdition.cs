using System.Text.Json.Serialization;

namespace BriroNor.Core.Licensing;

/// <summary>
/// What a license unlocks.
/// Serialized by name, not by integer: editions are written by member name, so renaming a member breaks licenses already stored.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LicenseEdition>))]
public enum LicenseEdition
{
    /// <summary>Unactivated.</summary>
    Demo,
    /// <summary>
    /// Members are written by name, so renaming one breaks JSON that was already stored.
    /// </summary>
    Personal,
    Business,
    Technician,
}
