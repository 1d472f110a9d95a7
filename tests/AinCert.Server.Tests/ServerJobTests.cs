/*
 * Exercises the server over HTTP on loopback against a TestPki directory: health, readiness,
 * metrics, CRLs, OCSP, the token-guarded API and the web console. It also tests the token bucket
 * and ledger verification directly. Most tests start the app through TestPki.StartAsync, while
 * Main_ReadsTheEnvironmentAndServes starts it through Main with environment variables.
 * GetWithToken adds the Bearer header that the API routes check.
 */
using System.Formats.Asn1;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AinCert.Core;
using Xunit;

namespace AinCert.Server.Tests;

public sealed class ServerJobTests
{
    /// <summary>
    /// The token defaults to TestPki.Token, which StartAsync also gives the server.
    /// </summary>
    private static Task<HttpResponseMessage> GetWithToken(HttpClient client, string path, string token = TestPki.Token) =>
        client.SendAsync(new HttpRequestMessage(HttpMethod.Get, path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } });

    [Fact]
    public async Task Main_ReadsTheEnvironmentAndServes()
    {
        await using var pki = new TestPki();
        // Binding port 0 and stopping again yields a free port for Main to listen on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // Environment variables are process-wide, and Main reads its directory, URL and burst from
        // them.
        Environment.SetEnvironmentVariable("AINCERT_PKI_DIR", pki.Dir);
        Environment.SetEnvironmentVariable("AINCERT_LISTEN_URL", url);
        Environment.SetEnvironmentVariable("AINCERT_RATE_LIMIT_BURST", "1");
        // Main's task is discarded, so the host keeps running while the test talks to it.
        _ = ServerHostFactory.Main([]);
        using var client = new HttpClient { BaseAddress = new Uri(url) };
        string? health = null;
        // Polls /healthz up to 100 times with 100 ms pauses (about ten seconds) until the server
        // accepts connections; if it never does, health stays null and the assert fails.
        for (var tries = 0; health is null && tries < 100; tries++)
        {
            try { health = await client.GetStringAsync("/healthz"); }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        Assert.Contains("\"status\":\"ok\"", health);
        // 2 is the number of lines in the ledger that TestPki writes.
        Assert.Contains("\"auditEntries\":2", await client.GetStringAsync("/readyz"));
        // No web root is set or found, so "/" answers text.
        Assert.Equal("AINCERT Server :7819 active", await client.GetStringAsync("/"));
        // No token is set, so the API is closed; the second request is past the burst of 1.
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetWithToken(client, "/api/v1/status")).StatusCode);
        // With a burst of 1, the first request used the only token even though it was
        // unauthorized.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await GetWithToken(client, "/api/v1/status")).StatusCode);
    }

    [Fact]
    public async Task Readyz_ReportsTheLedgerUntilTheManifestIsGone()
    {
        await using var pki = new TestPki();
        var client = await pki.StartAsync();
        var ready = await client.GetFromJsonAsync<JsonElement>("/readyz");
        Assert.Equal(2, ready.GetProperty("auditEntries").GetInt32());
        // LedgerHead is the hash of the ledger's second line, the head of the chain.
        Assert.Equal(pki.LedgerHead, ready.GetProperty("auditHead").GetString());
        // Deleting the manifest after start makes the next readiness check return 503 with
        // pki_not_initialized.
        File.Delete(Path.Combine(pki.Dir, "pki-manifest.json"));
        var response = await client.GetAsync("/readyz");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Contains("pki_not_initialized", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Metrics_CountRequestsCasAndCertificates()
    {
        await using var pki = new TestPki();
        var client = await pki.StartAsync();
        // An empty body is answered with 400 and still counts in aincert_ocsp_requests_total.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/ocsp", new ByteArrayContent([]))).StatusCode);
        await GetWithToken(client, "/api/v1/certificates");
        var metrics = await client.GetStringAsync("/metrics");
        Assert.Contains("aincert_ocsp_requests_total 1\n", metrics);
        Assert.Contains("aincert_api_requests_total 1\n", metrics);
        // TestPki sets each CA's notAfter 100 days ahead.
        Assert.Contains("aincert_ca_days_until_expiry{slot=\"InternalTls\"} 100.0\n", metrics);
        // The manifest holds three records, one of them revoked.
        Assert.Contains("aincert_issued_certificates_total 3\naincert_revoked_certificates_total 1\n", metrics);
    }

    [Fact]
    public async Task Crl_ServesKnownNamesOnly()
    {
        await using var pki = new TestPki();
        var client = await pki.StartAsync();
        // crl/root.crl is the only CRL file that TestPki writes.
        var crl = await client.GetAsync("/crl/root.crl");
        Assert.Equal("application/pkix-crl", crl.Content.Headers.ContentType?.MediaType);
        Assert.Equal("crl", await crl.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/crl/tls.crl")).StatusCode);
        // Names with no CRL file behind them get 404, including one built from the manifest's
        // name.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/crl/pki-manifest.crl")).StatusCode);
    }

    [Fact]
    public async Task Ocsp_AnswersEachCertIdSignedOrMalformedRequest()
    {
        await using var pki = new TestPki();
        var client = await pki.StartAsync();
        // The request is built against the CodeSigning CA, so its issuer hashes match only that
        // CA.
        using var ca = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(pki.Dir, "ca/CodeSigning.pem")));
        var request = new AsnWriter(AsnEncodingRules.DER);
        // The nested sequences are OCSPRequest, TBSRequest and the request list; with no
        // extensions, no nonce is echoed.
        using (request.PushSequence())
        using (request.PushSequence())
        using (request.PushSequence())
        {
            // Serials 10 and 11 are CodeSigning's good and revoked records; 12 is InternalTls's.
            foreach (var (hashOid, hash, serial) in new (string, Func<byte[], byte[]>, int)[] { ("1.3.14.3.2.26", SHA1.HashData, 10), ("2.16.840.1.101.3.4.2.1", SHA256.HashData, 11), ("1.3.14.3.2.26", SHA1.HashData, 12) })
            {
                // Each Request holds one CertID: the hash AlgorithmIdentifier with no parameters,
                // issuerNameHash, issuerKeyHash and serialNumber.
                using (request.PushSequence())
                using (request.PushSequence())
                {
                    using (request.PushSequence()) request.WriteObjectIdentifier(hashOid);
                    request.WriteOctetString(hash(ca.SubjectName.RawData));
                    request.WriteOctetString(hash(ca.PublicKey.EncodedKeyValue.RawData));
                    request.WriteInteger(serial);
                }
            }
        }

        var response = await client.PostAsync("/ocsp", new ByteArrayContent(request.Encode()));
        var outer = new AsnReader(await response.Content.ReadAsByteArrayAsync(), AsnEncodingRules.DER).ReadSequence();
        // responseStatus 0 means successful.
        Assert.Equal([0], outer.ReadEnumeratedBytes().ToArray());
        var responseBytes = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        Assert.Equal("1.3.6.1.5.5.7.48.1.1", responseBytes.ReadObjectIdentifier());
        var basic = new AsnReader(responseBytes.ReadOctetString(), AsnEncodingRules.DER).ReadSequence();
        // tbsResponseData is kept as raw bytes because the signature covers them exactly; the
        // algorithm identifier is then skipped.
        var tbs = basic.ReadEncodedValue().ToArray();
        basic.ReadSequence();
        Assert.True(ca.GetRSAPublicKey()!.VerifyData(tbs, basic.ReadBitString(out _), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var data = new AsnReader(tbs, AsnEncodingRules.DER).ReadSequence();
        // Skips responderID, then producedAt.
        data.ReadEncodedValue();
        data.ReadGeneralizedTime();
        var responses = data.ReadSequence();
        var statuses = new List<string>();
        // Each SingleResponse's echoed CertID is skipped and its CertStatus is recorded as hex: 80
        // 00 for serial 10; A1 with length 0x16 around a 15-byte GeneralizedTime and A0 03 0A 01
        // 01 for serial 11; 82 00 for serial 12, whose record belongs to InternalTls.
        while (responses.HasData)
        {
            var single = responses.ReadSequence();
            single.ReadEncodedValue();
            statuses.Add(Convert.ToHexString(single.ReadEncodedValue().Span));
        }
        // good, revoked at 2026-01-02 03:04:05 for keyCompromise, and unknown.
        Assert.Equal(["8000", $"A116180F{Convert.ToHexString("20260102030405Z"u8)}A0030A0101", "8200"], statuses);
        var malformed = await client.PostAsync("/ocsp", new ByteArrayContent("not der"u8.ToArray()));
        // This is a DER SEQUENCE of length 3 holding ENUMERATED 1, malformedRequest, with no
        // responseBytes.
        Assert.Equal([0x30, 0x03, 0x0A, 0x01, 0x01], await malformed.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Api_NeedsTheTokenAndReportsThePki()
    {
        await using var pki = new TestPki();
        var client = await pki.StartAsync();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/status")).StatusCode);
        // A token of the same length that differs only in its last character is still rejected.
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetWithToken(client, "/api/v1/status", "test-tokeX")).StatusCode);
        var status = await (await GetWithToken(client, "/api/v1/status")).Content.ReadFromJsonAsync<JsonElement>();
        // Only record "0B" is revoked in TestPki's manifest.
        Assert.Equal(1, status.GetProperty("revokedCount").GetInt32());
        Assert.True(status.GetProperty("auditValid").GetBoolean());
        Assert.Equal(2, status.GetProperty("auditEntries").GetInt32());
        var records = await (await GetWithToken(client, "/api/v1/certificates")).Content.ReadFromJsonAsync<JsonElement>();
        // Records come back in manifest order, so index 1 is the revoked CodeSigning record with
        // reason 1.
        Assert.Equal("0B", records[1].GetProperty("serialNumber").GetString());
        Assert.Equal(1, records[1].GetProperty("revocationReason").GetInt32());
    }

    [Fact]
    public async Task ConsoleAndStaticFiles_ServeTheWebRootOnly()
    {
        await using var pki = new TestPki();
        var client = await pki.StartAsync();
        // "/" serves web/console/index.html from the web root.
        Assert.Equal("<h1>console</h1>", await client.GetStringAsync("/"));
        var css = await client.GetAsync("/assets/app.css");
        Assert.Equal("text/css", css.Content.Headers.ContentType?.MediaType);
        // An encoded ../ sequence must not escape web/assets to reach the manifest.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/assets/..%2F..%2Fpki-manifest.json")).StatusCode);
        // A rooted path into a sibling of the web root whose name starts with the root's name.
        pki.Write("webx/secret.txt", "secret");
        // pki.Dir is absolute, so the path after /assets/ is rooted, and "webx" starts with "web",
        // so a plain prefix test against the root would let it through.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/assets/{pki.Dir}/webx/secret.txt")).StatusCode);
    }

    [Fact]
    public void TokenBucket_KeepsABucketPerKeyAndRefills()
    {
        var limiter = new TokenBucketRateLimiter(1, 10);
        Assert.True(limiter.TryConsume("a"));
        Assert.False(limiter.TryConsume("a"));
        // Each key has its own bucket, so "b" still has a token after "a" ran out.
        Assert.True(limiter.TryConsume("b"));
        // The test relies on 150 ms being enough to return at least one token to "a".
        Thread.Sleep(150);
        Assert.True(limiter.TryConsume("a"));
    }

    [Fact]
    public async Task Ledger_FaultsMakeItInvalid()
    {
        await using var pki = new TestPki();
        // An edited field, a broken link, a gap and a line that does not parse.
        var first = TestPki.LedgerLine(1, "pki.init", TestPki.Genesis);
        // Verification stops at sequence 2 in the first three cases (hash mismatch, broken chain,
        // sequence gap) and at sequence 1 for the unparsable line.
        var faults = new[]
        {
            first.Line + "\n" + TestPki.LedgerLine(2, "cert.revoke", first.Hash).Line.Replace("cert.revoke", "cert.revokE"),
            first.Line + "\n" + TestPki.LedgerLine(2, "cert.revoke", TestPki.Genesis).Line,
            first.Line + "\n" + TestPki.LedgerLine(3, "cert.revoke", first.Hash).Line,
            "{not json",
        };
        foreach (var ledger in faults)
        {
            // Write overwrites the ledger, so each case is checked on its own.
            pki.Write("audit-ledger.jsonl", ledger);
            Assert.False(new WormAuditLedger(pki.Dir).VerifyIntegrity().Valid, ledger);
        }
        File.Delete(Path.Combine(pki.Dir, "audit-ledger.jsonl"));
        // Without the file, VerifyIntegrity reports audit_ledger_missing instead of throwing.
        Assert.Equal("audit_ledger_missing", new WormAuditLedger(pki.Dir).VerifyIntegrity().Error);
    }
}
