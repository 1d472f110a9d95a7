using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AinCert.Core;

// When the ledger is not valid, EntryCount and HeadHash describe the entries before the fault.
public sealed record AuditIntegrityResult(bool Valid, string? Error, int EntryCount, string HeadHash);

// Reads audit-ledger.jsonl, a hash chain of one JSON entry a line. Nothing in the server writes it.
public sealed class WormAuditLedger(string pkiDir)
{
    private const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private sealed record AuditEntry(long Sequence, string TimestampUtc, string Action, string Details, string PreviousHash, string Hash);

    /// <summary>
    /// A missing file is not valid; an empty one is valid with no entries. Each line must parse,
    /// carry the next sequence, link to the previous hash and hash to its own; the first fault ends
    /// the check and names that sequence.
    /// </summary>
    public AuditIntegrityResult VerifyIntegrity()
    {
        var path = Path.Combine(pkiDir, "audit-ledger.jsonl");
        if (!File.Exists(path)) return new(false, "audit_ledger_missing", 0, GenesisHash);
        var count = 0;
        var head = GenesisHash;
        foreach (var line in File.ReadLines(path))
        {
            var sequence = count + 1;
            var entry = Parse(line);
            var error = entry switch
            {
                null => "audit_entry_unparsable",
                _ when entry.Sequence != sequence => "audit_sequence_gap",
                _ when entry.PreviousHash != head => "audit_chain_broken",
                _ when ComputeHash(entry) != entry.Hash => "audit_hash_mismatch",
                _ => null,
            };
            if (error is not null) return new(false, $"{error} at {sequence}", count, head);
            count = sequence;
            head = entry!.Hash;
        }
        return new(true, null, count, head);
    }

    private static AuditEntry? Parse(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<AuditEntry>(line, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ComputeHash(AuditEntry e) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{e.Sequence}|{e.TimestampUtc}|{e.Action}|{e.Details}|{e.PreviousHash}")));
}
