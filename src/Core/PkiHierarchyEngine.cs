using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace AinCert.Core;

public enum CaSlotKind { CodeSigning, InternalTls, AgentIdentity }

// The contents of pki-manifest.json. CAs is keyed by slot name, such as "CodeSigning", and each
// CA's certificate and key paths are relative to the PKI directory. A record's SerialNumber is hex,
// and its RevocationReason an RFC 5280 CRLReason number, or null when none was given.
public sealed record PkiManifest(string AuthorityName, Dictionary<string, CaMetadata> CAs, List<IssuedCertificateRecord> IssuedCertificates);

public sealed record CaMetadata(string Slot, string Subject, string Sha256Thumbprint, DateTimeOffset NotAfterUtc, long CrlNumber, string CertificatePath, string KeyPath);

public sealed record IssuedCertificateRecord(string SerialNumber, string Subject, string IssuerSlot, DateTimeOffset NotAfterUtc, bool Revoked, DateTimeOffset? RevokedAtUtc, int? RevocationReason);

public static class PkiHierarchyEngine
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static PkiManifest LoadManifest(string pkiDir) =>
        JsonSerializer.Deserialize<PkiManifest>(File.ReadAllText(Path.Combine(pkiDir, "pki-manifest.json")), JsonOptions)
        ?? throw new InvalidDataException("pki-manifest.json is empty.");

    public static X509Certificate2 LoadCaPublicCert(string pkiDir, PkiManifest manifest, CaSlotKind kind) =>
        X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(pkiDir, manifest.CAs[kind.ToString()].CertificatePath)));

    /// <summary>
    /// Opens the CA's encrypted PKCS#8 PEM key. A wrong passphrase throws a CryptographicException.
    /// </summary>
    public static RSA LoadCaPrivateKey(string pkiDir, PkiManifest manifest, CaSlotKind kind, byte[] passphrase)
    {
        var pem = File.ReadAllText(Path.Combine(pkiDir, manifest.CAs[kind.ToString()].KeyPath));
        var key = RSA.Create();
        key.ImportFromEncryptedPem(pem, passphrase);
        return key;
    }
}
