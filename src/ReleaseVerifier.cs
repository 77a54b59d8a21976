/*
 * Decodes a release manifest from a signed envelope and checks release bytes, in memory or on
 * disk, against its size and SHA-256 digest. Read comes first: it verifies the RSA signature over
 * the raw payload with the given public key, then parses the manifest and matches it to the
 * request. Check and OpenVerified both compare through Match.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Reads signed release manifests and checks release files against them.
/// </summary>
static class ReleaseVerifier
{
    /// <summary>
    /// The signature is verified before the payload is parsed, as in LicensePolicy.Accept.
    /// </summary>
    internal static ReleaseManifest Read(LeaseEnvelope envelope, string publicKey, long minimumBuild, string file, string component)
    {
        // Payloads longer than 16384 base64 characters are refused before any decoding or
        // signature work.
        if (envelope == null || envelope.payload == null || envelope.payload.Length > 16384 || envelope.signature == null) throw new InvalidOperationException("Неверный манифест сборки");
        var raw = Convert.FromBase64String(envelope.payload);
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); if (!rsa.VerifyData(raw, "SHA256", Convert.FromBase64String(envelope.signature))) throw new InvalidOperationException("Подпись сборки не прошла проверку"); }
        var manifest = new JavaScriptSerializer().Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(raw));
        // A null component skips the component match, and a build below minimumBuild is refused,
        // so a minimum of 12 rejects build 11.
        if (manifest == null || manifest.file != file || component != null && manifest.component != component || manifest.build < minimumBuild ||
            manifest.size <= 0 || string.IsNullOrEmpty(manifest.sha256))
            throw new InvalidOperationException("Манифест сборки не соответствует запросу");
        return manifest;
    }
    internal static void Check(ReleaseManifest manifest, byte[] bytes)
    {
        using (var sha = SHA256.Create()) Match(manifest, bytes.LongLength, sha.ComputeHash(bytes));
    }
    /// <summary>
    /// Writers are denied while the stream is open, so the checked file is the one that runs.
    /// </summary>
    internal static FileStream OpenVerified(string path, ReleaseManifest manifest)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            using (var sha = SHA256.Create()) Match(manifest, stream.Length, sha.ComputeHash(stream));
            // Hashing reads the stream to its end, so it is rewound; on success the caller owns
            // and disposes the stream.
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }
    static void Match(ReleaseManifest manifest, long length, byte[] digest)
    {
        // The manifest's sha256 is compared as base64 of the digest, not hex.
        if (length != manifest.size || Convert.ToBase64String(digest) != manifest.sha256) throw new InvalidOperationException("Файл сборки повреждён. Повторите загрузку.");
    }
}
