using System.Text.Json.Serialization;

namespace BriroNor.Core.Licensing;

public sealed class HttpActivationClient
{
    /// <summary>
    /// A null token or error is left out when written, so either may be absent.
    /// </summary>
    internal sealed class Reply
    {
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
