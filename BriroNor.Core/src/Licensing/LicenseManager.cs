using System.Security.Cryptography;
using System.Text.Json;

namespace BriroNor.Core.Licensing;

/// <summary>One shared license gate for the BriroNor products.
/// A license key is a signed, self-describing grant: the licensee, the edition, the issue
/// date and an optional expiry. The public half of the signing key ships inside every
/// build; the private half stays on the seller's side, so nobody else can mint licenses.
///
/// Where the product is given an activation public key, a key also needs an activation
/// token: the activation server signs (key, machine) with its own key and the token is
/// verified against the activation public key the product ships with, so a shared or
/// leaked key does nothing on any other PC. Without an activation key, a genuine license
/// key alone unlocks the product.</summary>
public sealed class LicenseManager
{
    /// <summary>
    /// License keys start with this prefix; everything after it is the base64url payload, a dot,
    /// then the base64url signature.
    /// </summary>
    public const string Prefix = "PK1.";

    /// <summary>Activation tokens use their own prefix so a token can never be mistaken
    /// for (or substituted into the place of) a license key, nor the other way around.</summary>
    public const string TokenPrefix = "PA1.";

    private readonly string _product;
    private readonly byte[] _licenseKeySpki;        // verifies license keys
    private readonly byte[]? _activationKeySpki;    // verifies activation tokens; null = no activation layer
    private readonly string _keyPath;
    private readonly string _tokenPath;
    private readonly IActivationClient? _client;

    public LicenseManager(
        string product,
        string licensePublicKey,
        string? activationPublicKey,
        string storeDirectory,
        IActivationClient? client = null,
        string? machineId = null)
    {
        _product = product;
        // Throws FormatException when the text is not base64, so a malformed build key fails at
        // construction rather than on the first check.
        _licenseKeySpki = Convert.FromBase64String(licensePublicKey);
        // A null, empty or whitespace activation key switches the activation layer off entirely;
        // TokenMatches then accepts any token.
        _activationKeySpki = string.IsNullOrWhiteSpace(activationPublicKey)
            ? null
            : Convert.FromBase64String(activationPublicKey);
        _keyPath = Path.Combine(storeDirectory, "license.key");
        _tokenPath = Path.Combine(storeDirectory, "activation.token");
        _client = client;
        // A supplied machine id replaces the derived one, and tokens are compared against
        // whichever is used here.
        MachineId = machineId ?? MachineIdentity.ForProduct(product);
    }

    /// <summary>This machine's id.</summary>
    public string MachineId { get; }

    /// <summary>True when this product requires a server-signed, per-machine activation.
    /// False when the license key alone is the whole check.</summary>
    public bool RequiresActivation => _activationKeySpki is not null;

    public LicenseStatus Current()
    {
        try
        {
            // No stored key is plain demo mode, not an error.
            if (!File.Exists(_keyPath)) return LicenseStatus.Demo;
            var status = Validate(File.ReadAllText(_keyPath));
            // A key that fails, or any key when there is no activation layer, ends the check here;
            // only a good key on an activating product reads the token.
            if (!status.IsLicensed || !RequiresActivation) return status;

            // A missing token file becomes an empty string, which fails the prefix test in
            // TokenMatches and so reports NeedsActivation.
            var token = File.Exists(_tokenPath) ? File.ReadAllText(_tokenPath) : "";
            if (!TokenMatches(token, status.Info!))
                return new LicenseStatus
                {
                    IsLicensed = false,
                    Info = status.Info,
                    NeedsActivation = true,
                    Error = "This license is not activated on this PC."
                };
            return status;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file access failures are caught; format and crypto failures are already turned
            // into statuses inside Validate and TokenMatches.
            return Fail(ex.Message);
        }
    }

    /// <summary>Accept a license key: validate it, and where the product requires it,
    /// fetch a machine-bound activation from the server and store both. Until activation
    /// succeeds nothing is saved and the product stays in demo mode.</summary>
    public async Task<LicenseStatus> ActivateAsync(string key, CancellationToken ct = default)
    {
        // Whitespace is stripped first so the key sent to the server and the key saved are the
        // same text Validate accepted.
        key = Clean(key);
        var status = Validate(key);
        if (!status.IsLicensed) return status;

        string? token = null;
        if (RequiresActivation)
        {
            // Activation is required but no client was given, so there is no way to get a token
            // and nothing is saved.
            if (_client is null) return Fail("Activation is not configured.");
            try
            {
                token = await _client.ActivateAsync(key, MachineId, Environment.MachineName, _product, ct);
            }
            catch (LicenseException ex)
            {
                return Fail(ex.Message);
            }
            // The server reply is checked against this key and machine before anything is written,
            // so a wrong or forged reply never reaches disk.
            if (!TokenMatches(token, status.Info!))
                return Fail("The activation server sent an invalid reply.");
        }

        try
        {
            // The token is written before the key: if the second write fails, no key exists
            // without its token, and Current reports demo instead of an unactivated key.
            if (token is not null) WriteFile(_tokenPath, token);
            WriteFile(_keyPath, key);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail("The license could not be saved on this PC: " + ex.Message);
        }
        return status;
    }

    /// <summary>Synchronous wrapper for callers that cannot await.</summary>
    public LicenseStatus Activate(string key) => ActivateAsync(key).GetAwaiter().GetResult();

    /// <summary>Frees this license's PC slot on the server, then removes the local copy
    /// so a new key can be entered. Returns null on success or a message to show the
    /// user.</summary>
    public async Task<string?> MoveToAnotherPcAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(_keyPath)) return "No license is installed.";
            // When there is no client, the server slot is not freed, but the local files are still
            // removed.
            if (RequiresActivation && _client is not null)
                await _client.DeactivateAsync(Clean(File.ReadAllText(_keyPath)), MachineId, _product, ct);
            // Local files are deleted only after the server call returns; a LicenseException from
            // the server leaves them in place.
            Deactivate();
            return null;
        }
        catch (LicenseException ex)
        {
            return ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "The license files could not be changed: " + ex.Message;
        }
    }

    /// <summary>Removes the stored license and any activation.</summary>
    public void Deactivate()
    {
        if (File.Exists(_keyPath)) File.Delete(_keyPath);
        if (File.Exists(_tokenPath)) File.Delete(_tokenPath);
    }

    /// <summary>Validates a key string without storing anything.</summary>
    public LicenseStatus Validate(string key)
    {
        LicenseInfo info;
        try
        {
            key = Clean(key);
            // The ordinal prefix test also keeps activation tokens, which use a different prefix,
            // out of this path.
            if (!key.StartsWith(Prefix, StringComparison.Ordinal))
                return Fail("This is not a valid license key.");

            var signed = VerifySigned(key, Prefix, _licenseKeySpki);
            if (signed is null) return Fail("This license key is not genuine.");

            var nullableInfo = JsonSerializer.Deserialize(signed, LicenseJsonContext.Default.LicenseInfo);
            if (nullableInfo is null) return Fail("This is not a valid license key.");
            info = nullableInfo;

            // The product name is compared case-insensitively, so a key signed for another BriroNor
            // product is refused even though its signature is genuine.
            if (!string.Equals(info.Product, _product, StringComparison.OrdinalIgnoreCase))
                return Fail("This key belongs to a different product.");

            // The expiry day itself is still valid; a key fails from the next UTC day. For
            // example, with Expires 2030-01-31 it works through that day.
            if (info.Expires is { } until && DateOnly.FromDateTime(DateTime.UtcNow) > until)
                return Fail($"This license expired on {until:yyyy-MM-dd}.");

            return new LicenseStatus { IsLicensed = true, Info = info };
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            return Fail("This is not a valid license key.");
        }
    }

    /// <summary>
    /// A token must match the product, this key's Id and this machine's id; matching on one or two
    /// of these is not enough.
    /// </summary>
    private bool TokenMatches(string token, LicenseInfo info)
    {
        if (_activationKeySpki is null) return true;
        try
        {
            token = Clean(token);
            if (!token.StartsWith(TokenPrefix, StringComparison.Ordinal)) return false;
            var signed = VerifySigned(token, TokenPrefix, _activationKeySpki);
            if (signed is null) return false;

            var parsed = JsonSerializer.Deserialize(signed, LicenseJsonContext.Default.ActivationToken);
            return parsed is not null
                && string.Equals(parsed.Product, _product, StringComparison.OrdinalIgnoreCase)
                && parsed.KeyId == info.Id
                && parsed.MachineId == MachineId;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            return false;
        }
    }

    /// <summary>Verifies "&lt;prefix&gt;b64url(payload).b64url(sig)" against an SPKI public key.</summary>
    private static byte[]? VerifySigned(string text, string prefix, byte[] spki)
    {
        // Anything other than exactly one dot after the prefix is rejected, so extra segments
        // cannot be added.
        var parts = text[prefix.Length..].Split('.');
        if (parts.Length != 2) return null;
        var payload = Base64Url.Decode(parts[0]);
        var sig = Base64Url.Decode(parts[1]);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
        // P1363 is the fixed-length r||s signature form, 64 bytes for P-256, and Sign must use the
        // same form or every check fails.
        return ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation) ? payload : null;
    }

    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// A null input becomes empty instead of throwing, and all whitespace is removed, including
    /// line breaks from pasting.
    /// </summary>
    private static string Clean(string s) => new((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static LicenseStatus Fail(string error) => new() { IsLicensed = false, Error = error };

    /// <summary>Signs a payload with the seller's private key; the public half ships in
    /// every build.</summary>
    public static string Issue(LicenseInfo info, byte[] privateKeyPkcs8)
        => Sign(Prefix, JsonSerializer.SerializeToUtf8Bytes(info, LicenseJsonContext.Default.LicenseInfo),
            privateKeyPkcs8);

    public static string IssueToken(ActivationToken token, byte[] privateKeyPkcs8)
        => Sign(TokenPrefix, JsonSerializer.SerializeToUtf8Bytes(token, LicenseJsonContext.Default.ActivationToken),
            privateKeyPkcs8);

    /// <summary>Reads a key's (unverified) contents — useful for "is this key the key I
    /// think it is" in support tooling.</summary>
    public static LicenseInfo? ReadUnverified(string key)
    {
        // There is no prefix or signature check here, and a bad key throws instead of returning
        // null.
        var parts = Clean(key)[Prefix.Length..].Split('.');
        return JsonSerializer.Deserialize(Base64Url.Decode(parts[0]), LicenseJsonContext.Default.LicenseInfo);
    }

    /// <summary>Generates a new P-256 keypair: the PKCS#8 private key and the SPKI public key.</summary>
    public static (byte[] privateKeyPkcs8, byte[] publicKeySpki) CreateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKey(), ecdsa.ExportSubjectPublicKeyInfo());
    }

    private static string Sign(string prefix, byte[] payload, byte[] privateKeyPkcs8)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(privateKeyPkcs8, out _);
        var sig = ecdsa.SignData(payload, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return prefix + Base64Url.Encode(payload) + "." + Base64Url.Encode(sig);
    }
}
