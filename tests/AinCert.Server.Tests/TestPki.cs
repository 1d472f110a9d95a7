/*
 * Builds a throwaway PKI directory in its constructor, writing CA certificates, encrypted keys,
 * the manifest, a hash-chained ledger, a CRL and web files through Write. StartAsync builds the
 * server over that directory on port 0 and points the shared Client at the bound address, and
 * DisposeAsync stops the app and deletes the directory. LedgerLine hashes lines the same way
 * WormAuditLedger checks them, so tests can build both valid and faulty ledgers.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace AinCert.Server.Tests;

// Lays out a PKI directory as the README says (two CAs, a good and a revoked certificate of
// CodeSigning, one of InternalTls, a two-entry ledger, root.crl) with a web root in web/, and
// starts the server on a free port.
public sealed class TestPki : IAsyncDisposable
{
    public const string Token = "test-token";
    /// <summary>
    /// 64 zeros, equal to WormAuditLedger's genesis hash and used as the first entry's
    /// previousHash.
    /// </summary>
    public static readonly string Genesis = new('0', 64);
    /// <summary>
    /// A fresh temp directory for each instance keeps tests apart.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("aincert").FullName;
    public readonly HttpClient Client = new();
    public readonly string LedgerHead;
    private WebApplication? _app;

    public TestPki()
    {
        var cas = new Dictionary<string, object>();
        foreach (var slot in new[] { "CodeSigning", "InternalTls" })
        {
            // Each CA is a self-signed 2048-bit RSA certificate, valid for 100 days from now.
            using var key = RSA.Create(2048);
            var notAfter = DateTimeOffset.UtcNow.AddDays(100);
            using var cert = new CertificateRequest($"CN={slot} CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow, notAfter);
            Write($"ca/{slot}.pem", cert.ExportCertificatePem());
            // The key is encrypted under the same passphrase that StartAsync passes to the server.
            Write($"ca/{slot}.key", key.ExportEncryptedPkcs8PrivateKeyPem("pass"u8, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
            // The camelCase names match the Web JSON defaults that LoadManifest uses to read
            // CaMetadata.
            cas[slot] = new { slot, subject = cert.Subject, sha256Thumbprint = cert.GetCertHashString(HashAlgorithmName.SHA256), notAfterUtc = notAfter, crlNumber = 1, certificatePath = $"ca/{slot}.pem", keyPath = $"ca/{slot}.key" };
        }
        // Serials "0A", "0B" and "0C" are 10, 11 and 12 in hex; only "0B" is revoked, with reason
        // 1.
        Write("pki-manifest.json", JsonSerializer.Serialize(new
        {
            authorityName = "Test Authority",
            cas,
            issuedCertificates = new object[]
            {
                new { serialNumber = "0A", subject = "CN=good", issuerSlot = "CodeSigning", notAfterUtc = "2030-01-01T00:00:00Z", revoked = false },
                new { serialNumber = "0B", subject = "CN=revoked", issuerSlot = "CodeSigning", notAfterUtc = "2030-01-01T00:00:00Z", revoked = true, revokedAtUtc = "2026-01-02T03:04:05Z", revocationReason = 1 },
                new { serialNumber = "0C", subject = "CN=tls", issuerSlot = "InternalTls", notAfterUtc = "2030-01-01T00:00:00Z", revoked = false },
            },
        }));
        var first = LedgerLine(1, "pki.init", Genesis);
        var second = LedgerLine(2, "cert.revoke", first.Hash);
        // The second line links to the first line's hash, and LedgerHead keeps the chain's head
        // for the readiness checks.
        Write("audit-ledger.jsonl", $"{first.Line}\n{second.Line}\n");
        LedgerHead = second.Hash;
        Write("crl/root.crl", "crl");
        Write("web/console/index.html", "<h1>console</h1>");
        Write("web/assets/app.css", "body{}");
    }

    // One ledger line whose hash follows the README's rule.
    public static (string Line, string Hash) LedgerLine(long sequence, string action, string previousHash)
    {
        const string timestampUtc = "2026-01-01T00:00:00Z";
        // A fixed timestamp and fixed details keep each hash reproducible, in the lowercase hex
        // that the ledger check compares.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{sequence}|{timestampUtc}|{action}|details|{previousHash}")));
        return (JsonSerializer.Serialize(new { sequence, timestampUtc, action, details = "details", previousHash, hash }), hash);
    }

    public void Write(string relPath, string text)
    {
        var path = Path.Combine(Dir, relPath);
        // Creates any missing parent folders, so nested paths such as ca/ and web/assets/ work.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public async Task<HttpClient> StartAsync(int burst = 30, string token = Token)
    {
        // Port 0 lets the system pick a free port; after StartAsync, Urls holds the bound address.
        _app = ServerHostFactory.BuildServerApp([], Dir, "pass", token, Path.Combine(Dir, "web"), "http://127.0.0.1:0", burst);
        await _app.StartAsync();
        Client.BaseAddress = new Uri(_app.Urls.First());
        return Client;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            // Stops the app before its directory is deleted.
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
        Directory.Delete(Dir, true);
    }
}
