// A stand-in for the native calteto engine: digital signatures. Signing writes the xlsx package, digests
// every part with SHA-256 and signs that manifest with the caller's RSA or ECDSA key; the signature, the
// manifest and the certificate go into the package as the part calteto/signature.json. Opening a package
// checks the manifest against the parts and the signature against the certificate's public key.
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Calteto.Engine;

public sealed partial class Book
{
    /// <summary>The signatures verified when the package was opened (not kept by a save).</summary>
    [JsonIgnore]
    public JsonArray? Signatures { get; set; }
}

public static unsafe class Signing
{
    public const string Part = "calteto/signature.json";

    /// <summary>One line "sha256 name" per part but the signature, in ordinal name order.</summary>
    private static string Manifest(ZipArchive zip) => string.Concat(zip.Entries.Where(e => e.FullName != Part).OrderBy(e => e.FullName, StringComparer.Ordinal)
        .Select(e => Convert.ToHexString(SHA256.HashData(Ooxml.ReadAll(e))) + " " + e.FullName + "\n"));

    private static byte[] Signed(string signedAt, string manifest) => Encoding.UTF8.GetBytes(signedAt + "\n" + manifest);

    private static bool Check(X509Certificate2 certificate, byte[] data, byte[] signature)
    {
        using var rsa = certificate.GetRSAPublicKey();
        using var ecdsa = certificate.GetECDsaPublicKey();
        return rsa?.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            ?? ecdsa?.VerifyData(data, signature, HashAlgorithmName.SHA256) ?? false;
    }

    /// <summary>
    /// The workbook as a signed xlsx package. The key is PKCS#8 (DER or PEM), the certificate DER or PEM;
    /// a key that is unusable or does not belong to the certificate fails with status 3.
    /// </summary>
    public static byte[] Sign(Book book, byte[] key, byte[] certificateBytes)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(certificateBytes);
            using AsymmetricAlgorithm signer = certificate.GetRSAPublicKey() is not null ? RSA.Create()
                : certificate.GetECDsaPublicKey() is not null ? ECDsa.Create()
                : throw Fail.Api("the certificate holds neither an RSA nor an ECDSA key");
            if (key.AsSpan().StartsWith("-----"u8)) signer.ImportFromPem(Encoding.ASCII.GetString(key));
            else signer.ImportPkcs8PrivateKey(key, out _);

            var buffer = new MemoryStream();
            buffer.Write(Ooxml.Write(book, "xlsx"));
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Update, true))
            {
                var signedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                var manifest = Manifest(zip);
                var data = Signed(signedAt, manifest);
                var signature = signer is RSA rsa ? rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    : ((ECDsa)signer).SignData(data, HashAlgorithmName.SHA256);
                if (!Check(certificate, data, signature)) throw Fail.Api("the private key does not belong to the certificate");
                Ooxml.Add(zip, Part, Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["algorithm"] = signer is RSA ? "RSA-SHA256" : "ECDSA-SHA256",
                    ["signedAt"] = signedAt,
                    ["certificate"] = Convert.ToBase64String(certificate.RawData),
                    ["manifest"] = manifest,
                    ["signature"] = Convert.ToBase64String(signature),
                }.ToJsonString()));
            }
            return buffer.ToArray();
        }
        catch (CryptographicException e)
        {
            throw Fail.Api("cannot sign with this key and certificate: " + e.Message);
        }
    }

    /// <summary>The signature of an opened package, verified, or null when it has none.</summary>
    public static JsonArray? Verify(ZipArchive zip)
    {
        if (zip.GetEntry(Part) is not { } part) return null;
        string signer = "", algorithm = "", signedAt = "", status, detail;
        try
        {
            var json = JsonNode.Parse(Ooxml.ReadAll(part))!;
            algorithm = (string)json["algorithm"]!;
            signedAt = (string)json["signedAt"]!;
            var manifest = (string)json["manifest"]!;
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)json["certificate"]!));
            signer = certificate.Subject;
            (status, detail) = algorithm is not ("RSA-SHA256" or "ECDSA-SHA256") ? ("UNSUPPORTED", "unknown signature algorithm " + algorithm)
                : manifest != Manifest(zip) ? ("INVALID", "the package was changed after signing")
                : !Check(certificate, Signed(signedAt, manifest), Convert.FromBase64String((string)json["signature"]!))
                    ? ("INVALID", "the signature does not match the certificate's key")
                : ("VALID", "every part matches its signed digest; the certificate is not checked against a trust store");
        }
        catch (Exception e)
        {
            (status, detail) = ("INVALID", "unreadable signature: " + e.Message);
        }
        return new JsonArray(new JsonObject { ["signer"] = signer, ["algorithm"] = algorithm, ["signedAt"] = signedAt, ["status"] = status, ["detail"] = detail });
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_sign_save_bytes")]
    public static int SignSaveBytes(long handle, byte* key, nuint keyLen, byte* certificate, nuint certificateLen, CaltetoBuf* result)
        => Abi.Run(handle, book => Abi.OutBytes(result, Sign(book, Abi.InBytes(key, keyLen) ?? [], Abi.InBytes(certificate, certificateLen) ?? [])));

    [UnmanagedCallersOnly(EntryPoint = "calteto_signatures")]
    public static int Signatures(long handle, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutJson(result, book.Signatures ?? new JsonArray()));
}
