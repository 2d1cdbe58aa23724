/*
 * Sends license activation and deactivation requests as JSON to the base URL plus "/activate" or
 * "/deactivate", and turns each reply into a token or a LicenseException. Both public methods go
 * through PostAsync, which sends the key, machine id, machine name and product. Transport failures
 * and timeouts become a connection message. Non-success statuses use the server's error text when
 * the body parses, and otherwise the status code.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BriroNor.Core.Licensing;

/// <summary>
/// Real <see cref="IActivationClient"/> talking to the license REST API.
///
/// The server replies:
///   200 { "token": "..." }  /  4xx { "error": "..." }.
/// Network failure -> <see cref="LicenseException"/>.
/// </summary>
public sealed class HttpActivationClient : IActivationClient {
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpActivationClient(string baseUrl, HttpClient? http = null) {
        // A trailing slash is trimmed so that joining with "/" + action never produces a double
        // slash.
        _baseUrl = baseUrl.TrimEnd('/');
        // A timeout of the default client surfaces as TaskCanceledException, which PostAsync turns
        // into the connection message.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<string> ActivateAsync(string key, string machineId, string machineName, string product, CancellationToken ct) {
        var reply = await PostAsync("activate", key, machineId, machineName, product, ct);
        // A successful reply that has no token, or whose body was empty or unparsable, is rejected
        // here.
        return reply.Token ?? throw new LicenseException("The activation server sent an invalid reply.");
    }

    public async Task DeactivateAsync(string key, string machineId, string product, CancellationToken ct) {
        // Deactivation always sends the local machine name, and only the status of the reply
        // matters.
        await PostAsync("deactivate", key, machineId, Environment.MachineName, product, ct);
    }

    private async Task<Reply> PostAsync(string action, string key, string machineId, string machineName, string product, CancellationToken ct) {
        HttpResponseMessage res;
        try {
            var body = new Dictionary<string, string> {
                ["key"] = key, ["machineId"] = machineId, ["machineName"] = machineName, ["product"] = product,
            };
            res = await _http.PostAsync(_baseUrl + "/" + action, JsonContent.Create<Dictionary<string, string>>(body, LicenseJsonContext.Default.DictionaryStringString), ct);
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
            throw new LicenseException("Could not reach the activation server. Please check your internet connection and try again.");
        }

        Reply? reply = null;
        // Parse failures are swallowed so that an error status still yields a message; reply stays
        // null.
        try { reply = await res.Content.ReadFromJsonAsync<Reply>(LicenseJsonContext.Default.Reply, ct); } catch (System.Text.Json.JsonException) { }
        if (!res.IsSuccessStatusCode)
            throw new LicenseException(reply?.Error ?? $"Activation failed (server error {(int)res.StatusCode}).");
        // A success with no parsable body returns an empty Reply rather than null.
        return reply ?? new Reply();
    }

    internal sealed class Reply {
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
