using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ShutterVaultHub.Services;

/// <summary>
/// Sha256 is lowercase hex, Size is between 1 and 2,147,483,648, and Version always has four parts.
/// </summary>
public sealed record UpdateOffer(Version Version, string Url, string Sha256, long Size);

// The hub's update feed, and its small rules. A feed answer is signed, and a
// key built into the app verifies it: whoever can change the feed could
// otherwise ask every hub to install whatever they like.
public static class UpdateFeed
{
    public const string Address = "https://hub-updates.example/updates/windows.json";
    public const string Product = "shutter-vault-hub-windows";
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKzATq4aWE+y/9HZym9DLr0mr73zcFRX8k7tatjBr4zeITExmgu72ORcWALULiF+ImNfHSjb0xZfNBTiNtmJuQQ==";

    // Three- or four-part versions and a hex SHA-256; a document that
    // doesn't fit is no answer.
    static readonly Regex VersionShape = new Regex(@"^\d{1,5}\.\d{1,5}\.\d{1,5}(\.\d{1,5})?$", RegexOptions.CultureInvariant);
    static readonly Regex Sha256Shape = new Regex(@"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    // {"feed":"<that exact body>","signature":"<base64 DER ECDSA>"}; the
    // signature covers the body's exact bytes as served. Every doubt is no
    // answer — the caller says nothing, same as when the feed can't be reached.
    public static UpdateOffer? Read(string? text, string publicKey = PublicKey)
    {
        try
        {
            // The 65,536-character cap is applied before any parsing.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 65536) return null;
            var envelope = JObject.Parse(text);
            // Both must be JSON strings, because the signature covers the body's exact text, not a
            // re-serialized object.
            if (envelope["feed"]?.Type != JTokenType.String ||
                envelope["signature"]?.Type != JTokenType.String) return null;
            var body = (string)envelope["feed"]!;
            // Bad base64 throws and ends as null in the catch.
            var signature = Convert.FromBase64String((string)envelope["signature"]!);
            using var ec = ECDsa.Create();
            // The key is base64 SubjectPublicKeyInfo. The parameter lets callers verify against
            // another key.
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // Nothing in the body is read until its UTF-8 bytes verify.
            if (!ec.VerifyData(Encoding.UTF8.GetBytes(body),
                               signature,
                               HashAlgorithmName.SHA256,
                               DSASignatureFormat.Rfc3279DerSequence))
                return null;
            var root = JObject.Parse(body);
            // A correctly signed feed for another product is still refused.
            if ((string)root["product"]! != Product) return null;
            var version = root["version"]?.Type == JTokenType.String ? (string)root["version"]! : "";
            var url = root["url"]?.Type == JTokenType.String ? (string)root["url"]! : "";
            var sha = root["sha256"]?.Type == JTokenType.String ? (string)root["sha256"]! : "";
            // Size must be a JSON integer; a string or a float reads as 0 and is refused.
            var size = root["size"]?.Type == JTokenType.Integer ? (long)root["size"]! : 0;
            if (!VersionShape.IsMatch(version) || !Sha256Shape.IsMatch(sha) ||
                size <= 0 || size > 2_147_483_648) return null;
            if (!IsAllowedAddress(url)) return null;
            // Normalized here, so "1.2.3" is stored as 1.2.3.0.
            return new UpdateOffer(Whole(Version.Parse(version)), url!, sha.ToLowerInvariant(), size);
        }
        catch
        {
            return null;
        }
    }

    // Only HTTPS, or plain HTTP to this machine.
    public static bool IsAllowedAddress(string? address)
    {
        // Relative or unparsable addresses are refused.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
    }

    // Missing parts count as zero, so 1.2.3 and 1.2.3.0 compare equal.
    public static bool IsNewer(UpdateOffer offer, Version current)
        => Whole(offer.Version) > Whole(current);

    /// <summary>
    /// Version reports a missing part as -1. For example, "1.2" becomes 1.2.0.0.
    /// </summary>
    public static Version Whole(Version v)
        => new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // The version as anyone would say it, without a zero revision.
    public static string Display(Version v)
    {
        v = Whole(v);
        return v.Revision > 0 ? $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}" : $"{v.Major}.{v.Minor}.{v.Build}";
    }
}
