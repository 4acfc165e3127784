/*
 * Verifies a signed release manifest and the file bytes it describes. Verify checks an RSA SHA-256
 * PKCS#1 signature over the raw payload bytes before decoding them, then checks each asset entry.
 * Matches compares file bytes against an asset's size and hash, and IsNewer compares version
 * strings.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace RaftNavigator {
[Serializable] public class ReleaseAsset { public string Url=""; public long Bytes; public string Sha256=""; }
[Serializable] public class ReleaseManifest { public string Version=""; public ReleaseAsset Desktop; public ReleaseAsset Bridge; public ReleaseAsset Launcher; public ReleaseAsset Installer; }
[Serializable] public class SignedRelease { public string Payload=""; public string Signature=""; }
public static class UpdateSecurity {
    public const string FeedUrl = "https://raft.example/releases/latest.json";
    public static ReleaseManifest Verify(string envelope, RSA publicKey) {
        // Envelopes longer than 65536 characters are refused before any decoding.
        if (string.IsNullOrEmpty(envelope) || envelope.Length > 65536) throw new InvalidOperationException("Invalid release manifest.");
        var signed = Wire.Decode<SignedRelease>(envelope); var payload = Convert.FromBase64String(signed.Payload); var signature = Convert.FromBase64String(signed.Signature);
        // The signature covers the base64-decoded payload bytes, so the manifest is decoded only
        // from bytes that passed this check.
        if (!publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidOperationException("Release signature is invalid.");
        var manifest = Wire.Decode<ReleaseManifest>(Encoding.UTF8.GetString(payload));
        // The version must parse as System.Version, for example "1.4.1".
        if (manifest == null || !Version.TryParse(manifest.Version, out Version parsed) || parsed.Major<0) throw new InvalidOperationException("Invalid release version.");
        // The Desktop and Bridge entries are required. Bridge is capped at 2000000 bytes and the
        // other assets at 200000000.
        ValidateAsset(manifest.Desktop, 200000000L); ValidateAsset(manifest.Bridge, 2000000L);
        if (manifest.Launcher != null) ValidateAsset(manifest.Launcher, 200000000L);
        if (manifest.Installer != null) ValidateAsset(manifest.Installer, 200000000L);
        return manifest;
    }
    static void ValidateAsset(ReleaseAsset asset, long maximum) {
        // The URL must be absolute https on the feed's host under /releases/, use the default
        // port, and have no user info, query or fragment. The hash must be exactly 64 hex digits.
        if (asset == null || !Uri.TryCreate(asset.Url, UriKind.Absolute, out Uri uri) || uri.Scheme != "https" || uri.Host != "raft.example" || !uri.IsDefaultPort || uri.UserInfo != "" || !uri.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal) || uri.Query != "" || uri.Fragment != "" || asset.Bytes <= 0 || asset.Bytes > maximum || asset.Sha256 == null || asset.Sha256.Length != 64 || !asset.Sha256.All(Uri.IsHexDigit)) throw new InvalidOperationException("Invalid release asset.");
    }
    /// <summary>
    /// Both strings must parse, and unparseable input yields false; "1.4.10" is newer than "1.4.1"
    /// because the parts compare as numbers.
    /// </summary>
    public static bool IsNewer(string candidate, string current) { return Version.TryParse(candidate, out Version next) && Version.TryParse(current, out Version installed) && next > installed; }
    /// <summary>
    /// The length is checked before hashing. The hex digest has its dashes removed and is compared
    /// to the stored hash regardless of case.
    /// </summary>
    public static bool Matches(byte[] data, ReleaseAsset asset) { if (data==null || asset==null || data.Length != asset.Bytes) return false; using (var hash=SHA256.Create()) return string.Equals(BitConverter.ToString(hash.ComputeHash(data)).Replace("-", ""), asset.Sha256, StringComparison.OrdinalIgnoreCase); }
} }
