/*
 * Holds a tool's identity and the brand values read from the branding.json asset. Load parses that
 * JSON on each call and copies its strings into a new Branding beside the given ToolInfo. It also
 * names per-user data folders from the company and the tool id. The derived properties read only
 * these values; Version comes from the assembly instead.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Platform;

namespace BriroNor.UI;

/// <summary>What a tool says about itself: its id, name and the demo wording.</summary>
public sealed class ToolInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string DemoDescription { get; init; } = "";
    public string DemoShort { get; init; } = "";
}

/// <summary>
/// The brand a tool runs under: names, links, where it keeps its data, and the licence settings.
/// The values come from Assets/Brand/branding.json, shipped with BriroNor.UI.
/// </summary>
public sealed class Branding
{
    public required ToolInfo Tool { get; init; }
    public string Company { get; init; } = "BriroNor";
    public string Tagline { get; init; } = "";
    public string Website { get; init; } = "";
    public string SupportEmail { get; init; } = "";
    public string AccentColor { get; init; } = "#1F6FEB";
    public string? BuyUrl { get; init; }
    /// <summary>Online activation; empty means none.</summary>
    public string? ActivationUrl { get; init; }
    /// <summary>The public key that verifies licence keys; empty leaves every key refused.</summary>
    public string? PublicKey { get; init; }
    public string? ActivationPublicKey { get; init; }

    public string ProductName => Tool.Name;
    public string FullProductName => Company + " " + Tool.Name;
    public string ProductCode => Tool.Id;
    public string AppTitle => FullProductName;
    /// <summary>
    /// A full absolute URL gives its host name only; a value that is not an absolute URI is shown
    /// as it stands.
    /// </summary>
    public string WebsiteHost => Uri.TryCreate(Website, UriKind.Absolute, out var uri) ? uri.Host : Website;

    public string DataDirectory { get; init; } = "";
    public string LocalDataDirectory { get; init; } = "";

    /// <summary>
    /// Only the subject and body are escaped; the address goes in as stored.
    /// </summary>
    public string MailTo(string subject, string body) =>
        $"mailto:{SupportEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";

    public static string Version
    {
        get
        {
            // Anything from '+' on is cut off. Without the attribute, the version reads "1.0.0".
            var version = typeof(Branding).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0";
            int plus = version.IndexOf('+');
            return plus < 0 ? version : version[..plus];
        }
    }

    public static Uri BrandAsset(string fileName) => new("avares://BriroNor.UI/Assets/Brand/" + fileName);

    /// <summary>The brand settings for one tool.</summary>
    public static Branding Load(ToolInfo info)
    {
        using var stream = AssetLoader.Open(BrandAsset("branding.json"));
        using var json = JsonDocument.Parse(stream);
        var root = json.RootElement;
        // A missing or JSON-null key gives an empty string, and a value that is not a string makes
        // GetString throw.
        string Get(string name) => root.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        // Turns an empty string into null, so the nullable settings are null rather than empty
        // when absent.
        string? Optional(string name) => Get(name) is { Length: > 0 } s ? s : null;
        // Missing keys become empty strings, so the initializer defaults for Company and
        // AccentColor hold only for a Branding built directly, not for one loaded here.
        var company = Get("company");
        // SpecialFolderOption.Create creates only the base application-data folders; the company
        // and tool subfolders are named here, not created.
        return new Branding
        {
            Tool = info,
            Company = company,
            Tagline = Get("tagline"),
            Website = Get("website"),
            SupportEmail = Get("supportEmail"),
            AccentColor = Get("accentColor"),
            BuyUrl = Optional("buyUrl"),
            ActivationUrl = Optional("activationUrl"),
            PublicKey = Optional("publicKey"),
            ActivationPublicKey = Optional("activationPublicKey"),
            DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), company, info.Id),
            LocalDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), company, info.Id),
        };
    }
}
