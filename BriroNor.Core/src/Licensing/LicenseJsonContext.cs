using System.Text.Json.Serialization;

namespace BriroNor.Core.Licensing;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(LicenseInfo))]
[JsonSerializable(typeof(ActivationToken))]
[JsonSerializable(typeof(HttpActivationClient.Reply))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class LicenseJsonContext : JsonSerializerContext
{
}
