/*
 * Runs an ASP.NET Core web app over a PKI data directory. It serves health, readiness and metrics
 * endpoints, CRL downloads, an OCSP responder, a bearer-token JSON API and static console files.
 * Main reads settings from environment variables and hands them to BuildServerApp, which maps
 * every route as a closure sharing one per-IP rate limiter, two request counters and a per-CA-slot
 * cache of OCSP signing certificate and key. Handlers reload the manifest from disk on each
 * request. Cached signers are replaced when the manifest thumbprint changes and are disposed when
 * the host stops.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AinCert.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Routing;

namespace AinCert.Server;

/// <summary>
/// Token-bucket limiter with one bucket per caller key; tokens refill continuously with elapsed
/// time, up to the capacity.
/// </summary>
public sealed class TokenBucketRateLimiter
{
    private readonly int _capacity;
    private readonly double _refillPerSec;
    /// <summary>
    /// Each entry holds a fractional token count and the Stopwatch timestamp at which that count
    /// was last written.
    /// </summary>
    private readonly ConcurrentDictionary<string, (double tokens, long stamp)> _buckets = new();

    public TokenBucketRateLimiter(int capacity = 30, double refillPerSec = 10.0)
    {
        // Capacity is at least 1 and refill at least 0.1 tokens per second, so zero or negative
        // settings still admit requests.
        _capacity = Math.Max(1, capacity);
        _refillPerSec = Math.Max(0.1, refillPerSec);
    }

    /// <summary>
    /// Compare-and-swap loop with no lock. For example, with capacity 30 and refill 15/s, a bucket
    /// at 0.4 tokens read 0.1 s later refills to 1.9, and the call succeeds leaving 0.9.
    /// </summary>
    public bool TryConsume(string key)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        while (true)
        {
            // A new key starts full and stamped with the current time, so its first call sees zero
            // elapsed time.
            var state = _buckets.GetOrAdd(key, _ => (_capacity, now));
            var elapsedSec = (double)(now - state.stamp) / System.Diagnostics.Stopwatch.Frequency;
            var refilled = Math.Min(_capacity, state.tokens + elapsedSec * _refillPerSec);
            // Denied calls still store the refilled count and new stamp, so later refills count
            // from now; a lost update here is ignored because the answer is already false.
            if (refilled < 1.0)
            {
                _buckets.TryUpdate(key, (refilled, now), state);
                return false;
            }
            // TryUpdate only succeeds if no other thread changed the entry since it was read;
            // otherwise the loop re-reads and recomputes.
            if (_buckets.TryUpdate(key, (refilled - 1.0, now), state)) return true;
        }
    }
}

public static class ServerHostFactory
{
    /// <summary>
    /// Builds and returns the app without starting it; the caller runs it.
    /// </summary>
    public static WebApplication BuildServerApp(string[] args, string pkiDir, string caPassphrase, string apiToken, string webRootDir, string listenUrl = "http://127.0.0.1:7819", int rateLimitBurst = 30)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(listenUrl);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        // Refill rate is half the burst per second, but at least 1/s: a burst of 30 gives 15/s,
        // and a burst of 1 gives 1/s.
        var limiter = new TokenBucketRateLimiter(rateLimitBurst, Math.Max(1.0, rateLimitBurst / 2.0));
        // Keyed by CA slot; the stored thumbprint is compared with the manifest to detect a
        // changed CA certificate.
        var ocspSignerCache = new ConcurrentDictionary<CaSlotKind, (string Thumbprint, X509Certificate2 Certificate, RSA Key)>();
        var ocspCacheGate = new object();
        // Releases every cached RSA key and certificate when the host begins shutting down.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            foreach (var entry in ocspSignerCache.Values)
            {
                entry.Key.Dispose();
                entry.Certificate.Dispose();
            }
            ocspSignerCache.Clear();
        });
        // Shared by the handler closures and updated only through Interlocked, so concurrent
        // requests do not lose counts.
        long ocspCount = 0; long apiRequests = 0;

        // An empty configured token rejects every request. The "Bearer " prefix is
        // case-insensitive, and the length check comes first because FixedTimeEquals compares
        // equal-length spans.
        bool Authorized(HttpContext ctx)
        {
            if (string.IsNullOrEmpty(apiToken)) return false;
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
            var candidate = Encoding.UTF8.GetBytes(auth["Bearer ".Length..].Trim());
            var expected = Encoding.UTF8.GetBytes(apiToken);
            if (candidate.Length != expected.Length) return false;
            return CryptographicOperations.FixedTimeEquals(candidate, expected);
        }

        // Liveness only; it touches no disk state.
        app.MapGet("/healthz", () => Results.Json(new { status = "ok", service = "aincert-server", version = "1.0.0", timestampUtc = DateTimeOffset.UtcNow }));

        // Ready only when the manifest exists and the audit ledger verifies; otherwise 503 with
        // the reason.
        app.MapGet("/readyz", () =>
        {
            if (!Directory.Exists(pkiDir) || !File.Exists(Path.Combine(pkiDir, "pki-manifest.json")))
                return Results.Json(new { ready = false, error = "pki_not_initialized" }, statusCode: 503);
            var audit = new WormAuditLedger(pkiDir).VerifyIntegrity();
            if (!audit.Valid) return Results.Json(new { ready = false, error = audit.Error }, statusCode: 503);
            return Results.Json(new { ready = true, auditEntries = audit.EntryCount, auditHead = audit.HeadHash });
        });

        // Prometheus text format with no auth or rate limit. Expiry days go negative once a CA has
        // expired, and PKI gauges are omitted until a manifest exists.
        app.MapGet("/metrics", () =>
        {
            var sb = new StringBuilder();
            sb.AppendLine("# HELP aincert_ocsp_requests_total Total OCSP requests served");
            sb.AppendLine("# TYPE aincert_ocsp_requests_total counter");
            sb.AppendLine($"aincert_ocsp_requests_total {Interlocked.Read(ref ocspCount)}");
            sb.AppendLine($"aincert_api_requests_total {Interlocked.Read(ref apiRequests)}");

            if (File.Exists(Path.Combine(pkiDir, "pki-manifest.json")))
            {
                var manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
                foreach (var ca in manifest.CAs.Values)
                {
                    var days = (ca.NotAfterUtc - DateTimeOffset.UtcNow).TotalDays;
                    sb.AppendLine($"aincert_ca_days_until_expiry{{slot=\"{ca.Slot}\"}} {days:F1}");
                }
                sb.AppendLine($"aincert_issued_certificates_total {manifest.IssuedCertificates.Count}");
                sb.AppendLine($"aincert_revoked_certificates_total {manifest.IssuedCertificates.Count(c => c.Revoked)}");
            }

            return Results.Text(sb.ToString(), "text/plain; version=0.0.4; charset=utf-8");
        });

        // Aliases map to a fixed set of file names, so the route value itself never becomes part
        // of a path.
        app.MapGet("/crl/{ca}.crl", (string ca) =>
        {
            var file = ca.ToLowerInvariant() switch
            {
                "codesign" or "codesigning" => "codesigning.crl",
                "internaltls" or "tls" => "internaltls.crl",
                "agent" or "agentidentity" => "agentidentity.crl",
                "root" => "root.crl",
                _ => string.Empty,
            };
            if (string.IsNullOrEmpty(file)) return Results.NotFound();
            var path = Path.Combine(pkiDir, "crl", file);
            return File.Exists(path) ? Results.File(path, "application/pkix-crl") : Results.NotFound();
        });

        app.MapPost("/ocsp", async (HttpContext ctx) =>
        {
            // Counted before validation, so rejected and failed requests are included.
            Interlocked.Increment(ref ocspCount);
            await using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            var body = ms.ToArray();
            // Accepts bodies of 1 to 16384 bytes.
            if (body.Length == 0 || body.Length > 16384) return Results.BadRequest();

            var caParam = ctx.Request.Query["ca"].ToString();
            // A missing or unrecognised ca query value falls back to the CodeSigning slot.
            var kind = caParam.Equals("tls", StringComparison.OrdinalIgnoreCase) ? CaSlotKind.InternalTls : caParam.Equals("agent", StringComparison.OrdinalIgnoreCase) ? CaSlotKind.AgentIdentity : CaSlotKind.CodeSigning;
            var manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
            if (!manifest.CAs.TryGetValue(kind.ToString(), out var meta)) return Results.NotFound();

            // Double-checked: the lock-free read serves the common case, and the re-check under
            // the lock ensures only one thread loads a rotated key.
            if (!ocspSignerCache.TryGetValue(kind, out var cached) || !string.Equals(cached.Thumbprint, meta.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                lock (ocspCacheGate)
                {
                    if (!ocspSignerCache.TryGetValue(kind, out cached) || !string.Equals(cached.Thumbprint, meta.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        // Passphrase bytes are zeroed in finally, whether loading succeeds or
                        // throws.
                        var passphrase = Encoding.UTF8.GetBytes(caPassphrase);
                        try
                        {
                            var newCert = PkiHierarchyEngine.LoadCaPublicCert(pkiDir, manifest, kind);
                            var newKey = PkiHierarchyEngine.LoadCaPrivateKey(pkiDir, manifest, kind, passphrase);
                            var fresh = (meta.Sha256Thumbprint, newCert, newKey);
                            // The new entry is published before the displaced key and certificate
                            // are disposed.
                            if (ocspSignerCache.TryGetValue(kind, out var displaced))
                            {
                                ocspSignerCache[kind] = fresh;
                                displaced.Key.Dispose();
                                displaced.Certificate.Dispose();
                            }
                            else
                            {
                                ocspSignerCache[kind] = fresh;
                            }
                            cached = fresh;
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(passphrase);
                        }
                    }
                }
            }

            // Signs with the cached signer against the manifest loaded for this request.
            var response = RevocationAndOcspService.ProcessOcspRequest(body, manifest, kind, cached.Certificate, cached.Key);
            return Results.Bytes(response, "application/ocsp-response");
        });

        app.MapGet("/api/v1/status", (HttpContext ctx) =>
        {
            // The rate limit is checked before auth, so unauthenticated calls also spend tokens;
            // apiRequests counts only authorised calls.
            if (!limiter.TryConsume(ClientIpKey(ctx))) return Results.StatusCode(429);
            if (!Authorized(ctx)) return Results.Unauthorized();
            Interlocked.Increment(ref apiRequests);
            var manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
            var integrity = new WormAuditLedger(pkiDir).VerifyIntegrity();
            return Results.Json(new
            {
                authority = manifest.AuthorityName,
                cas = manifest.CAs.Values.Select(c => new { slot = c.Slot, subject = c.Subject, thumbprint = c.Sha256Thumbprint, notAfter = c.NotAfterUtc, crlNumber = c.CrlNumber }),
                issuedCount = manifest.IssuedCertificates.Count,
                revokedCount = manifest.IssuedCertificates.Count(x => x.Revoked),
                auditValid = integrity.Valid,
                auditEntries = integrity.EntryCount,
            });
        });

        // Returns the manifest's full issued-certificate list as JSON, behind the same limit and
        // token checks.
        app.MapGet("/api/v1/certificates", (HttpContext ctx) =>
        {
            if (!limiter.TryConsume(ClientIpKey(ctx))) return Results.StatusCode(429);
            if (!Authorized(ctx)) return Results.Unauthorized();
            Interlocked.Increment(ref apiRequests);
            var manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
            return Results.Json(manifest.IssuedCertificates);
        });

        // Serves the console page if present, otherwise a plain-text banner.
        app.MapGet("/", () =>
        {
            var index = Path.Combine(webRootDir, "console", "index.html");
            return File.Exists(index) ? Results.File(index, "text/html; charset=utf-8") : Results.Text("AINCERT Server :7819 active", "text/plain");
        });
        // The catch-all subpath may contain slashes and dot segments; ServeSafeStatic confines it
        // to the web root.
        app.MapGet("/assets/{**subpath}", (string subpath) => ServeSafeStatic(webRootDir, Path.Combine("assets", subpath)));
        app.MapGet("/fonts/{**subpath}", (string subpath) => ServeSafeStatic(webRootDir, Path.Combine("fonts", subpath)));

        return app;
    }

    /// <summary>
    /// Resolves relPath under webRoot and returns 404 for anything outside it or not an existing
    /// file. Content type comes from a small extension table, defaulting to octet-stream.
    /// </summary>
    private static IResult ServeSafeStatic(string webRoot, string relPath)
    {
        // Exactly one trailing separator is normalised onto the root so the prefix test below
        // matches whole directory names.
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(webRoot)) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments before the result is checked against the root and its
        // separator, so a sibling directory whose name starts with the root's name stays outside.
        var candidate = Path.GetFullPath(Path.Combine(rootFull, relPath));
        // Case-insensitive prefix match against the normalised root.
        if (!candidate.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(candidate))
            return Results.NotFound();
        var ext = Path.GetExtension(candidate).ToLowerInvariant();
        var contentType = ext switch
        {
            ".css" => "text/css; charset=utf-8",
            ".js" => "application/javascript; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".woff2" => "font/woff2",
            ".json" => "application/json",
            _ => "application/octet-stream",
        };
        return Results.File(candidate, contentType);
    }

    /// <summary>
    /// Every setting has an environment-variable override and a default.
    /// </summary>
    public static async Task Main(string[] args)
    {
        var pkiDir = Environment.GetEnvironmentVariable("AINCERT_PKI_DIR") ?? Path.Combine(Environment.CurrentDirectory, "pki-data");
        // Missing passphrase or API token become empty strings; an empty token makes every API
        // call unauthorised.
        var passphrase = Environment.GetEnvironmentVariable("AINCERT_CA_PASSPHRASE") ?? string.Empty;
        var apiToken = Environment.GetEnvironmentVariable("AINCERT_API_TOKEN") ?? string.Empty;
        var listenUrl = Environment.GetEnvironmentVariable("AINCERT_LISTEN_URL") ?? "http://127.0.0.1:7819";
        var webRoot = Environment.GetEnvironmentVariable("AINCERT_WEB_ROOT") ?? Path.Combine(AppContext.BaseDirectory, "web");
        // If the chosen web root is missing, falls back to a "web" folder under the current
        // directory.
        if (!Directory.Exists(webRoot)) webRoot = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "web"));
        // An unparseable or missing value gives 30; zero or negative values are clamped by the
        // limiter to a capacity of 1 and a refill of 1/s.
        var limiterBurst = int.TryParse(Environment.GetEnvironmentVariable("AINCERT_RATE_LIMIT_BURST"), out var burst) ? burst : 30;
        var app = BuildServerApp(args, pkiDir, passphrase, apiToken, webRoot, listenUrl, limiterBurst);
        await app.RunAsync();
    }

    /// <summary>
    /// Connections without a remote IP address all share the single "loopback" bucket.
    /// </summary>
    internal static string ClientIpKey(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.ToString() ?? "loopback";
}
