// Stand-in for the FSRdp client library (FsCSDMO): the signed update manifest.
//
// Manifest: one JSON object
//   { "product": "SoldeRio", "platform": "windows-x64", "fileName": "SoldeRio-Setup.exe",
//     "version": "1.2.0", "size": 12345678, "sha256": "<64 hex digits>", "signature": "<base64>" }
// The signature is ECDSA P-256 with SHA-256 (DER encoded) over the UTF-8 bytes of the six values
// joined by "\n" in that order (product, platform, fileName, version, size, sha256 in lower case).
// Only the public key is pinned here; the private key is not part of the project.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FsCSDMO;

/// <summary>The signed setup's size in bytes and SHA-256 (lower-case hex).</summary>
public sealed record SignedUpdateManifest(long Size, string Sha256);

public static class UpdateManifestSecurity
{
    private const string PinnedPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESq6zwcRD1I/kO0vWMLVRa+JdcKx1pRYzert+zYRJGzsiBfbnA4+LGlazlcI3sVmPErfMCYGLYKQx8h9nmoVGKw==";

    /// <summary>Parses and verifies the manifest; any failed check throws InvalidDataException.</summary>
    public static SignedUpdateManifest ParseAndVerifyPinned(
        string manifest, string product, string platform, string fileName, out Version version)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(manifest);
            root = document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Das Update-Manifest ist kein gültiges JSON.", exception);
        }

        var values = new[] { "product", "platform", "fileName", "version", "size", "sha256", "signature" }
            .Select(name => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
                ? value.ValueKind == JsonValueKind.Number ? value.GetRawText() : value.ValueKind == JsonValueKind.String ? value.GetString() : null
                : null)
            .ToArray();
        if (values.Any(string.IsNullOrEmpty))
            throw new InvalidDataException("Dem Update-Manifest fehlen Angaben.");

        var sha256 = values[5]!.ToLowerInvariant();
        if (!long.TryParse(values[4], out var size) || size <= 0
            || !Version.TryParse(values[3], out var parsed)
            || sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("Das Update-Manifest enthält ungültige Werte.");

        if (values[0] != product || values[1] != platform || values[2] != fileName)
            throw new InvalidDataException("Das Update-Manifest gilt nicht für dieses Programm.");

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(values[6]!);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("Die Signatur des Update-Manifests ist unlesbar.", exception);
        }

        var payload = Encoding.UTF8.GetBytes(string.Join('\n', values[0], values[1], values[2], values[3], size.ToString(System.Globalization.CultureInfo.InvariantCulture), sha256));
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PinnedPublicKey), out _);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("Die Signatur des Update-Manifests ist ungültig.");

        version = parsed;
        return new SignedUpdateManifest(size, sha256);
    }
}
