/*
 * Builds signed OCSP responses for one CA. ProcessOcspRequest parses the DER request with
 * ParseRequest into CertIDs and an optional nonce. FindRecord matches each CertID against this
 * CA's issuer hashes and the manifest records of its slot, and WriteSingleResponse writes one
 * SingleResponse for it. The encoded ResponseData is then signed with the CA key (SHA-256, PKCS#1
 * v1.5) and wrapped by WriteResponse. An AsnContentException while parsing becomes a
 * malformedRequest response, and one UTC instant stamps producedAt and every thisUpdate.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AinCert.Core;

/// <summary>
/// Answers OCSP requests (RFC 6960) for one CA from the revocation state in the manifest.
/// </summary>
public static class RevocationAndOcspService
{
    /// <summary>
    /// Only SHA-1 and SHA-256 CertIDs can match a record; a CertID with any other hash algorithm is
    /// answered as unknown.
    /// </summary>
    private const string Sha1Oid = "1.3.14.3.2.26";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    private const string Sha256WithRsaOid = "1.2.840.113549.1.1.11";
    private const string BasicResponseOid = "1.3.6.1.5.5.7.48.1.1";
    private const string NonceOid = "1.3.6.1.5.5.7.48.1.2";

    /// <summary>
    /// These numbers are the OCSPResponseStatus codes written as an ENUMERATED, so they cannot be
    /// renumbered.
    /// </summary>
    private enum ResponseStatus { Successful = 0, MalformedRequest = 1 }

    /// <summary>
    /// Encoded keeps the CertID's exact DER so the response can echo it byte for byte; SerialHex is
    /// the serial's content octets as hex.
    /// </summary>
    private sealed record CertId(byte[] Encoded, string HashOid, byte[] IssuerNameHash, byte[] IssuerKeyHash, string SerialHex);

    /// <summary>
    /// A body that is not a DER OCSPRequest gets malformedRequest without responseBytes; otherwise
    /// each CertID gets one SingleResponse, and a nonce extension is echoed.
    /// </summary>
    public static byte[] ProcessOcspRequest(byte[] body, PkiManifest manifest, CaSlotKind kind, X509Certificate2 caCert, RSA caKey)
    {
        List<CertId> certIds;
        byte[]? nonce;
        try
        {
            (certIds, nonce) = ParseRequest(body);
        }
        catch (AsnContentException)
        {
            // With basicResponse null, WriteResponse writes only the status and no responseBytes.
            return WriteResponse(ResponseStatus.MalformedRequest, null);
        }

        var now = DateTimeOffset.UtcNow;
        var tbs = new AsnWriter(AsnEncodingRules.DER);
        using (tbs.PushSequence())
        {
            // The responderID is byKey: an explicit [2] around the SHA-1 of the CA's public key
            // bytes, the RFC 6960 KeyHash.
            using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 2)))
                tbs.WriteOctetString(SHA1.HashData(caCert.PublicKey.EncodedKeyValue.RawData));
            tbs.WriteGeneralizedTime(now, omitFractionalSeconds: true);
            using (tbs.PushSequence())
            {
                // SingleResponses follow the request's CertID order.
                foreach (var certId in certIds) WriteSingleResponse(tbs, certId, FindRecord(certId, manifest, kind, caCert), now);
            }
            if (nonce is not null)
            {
                // responseExtensions is an explicit [1] around an Extensions SEQUENCE that holds
                // the request's nonce Extension, copied whole.
                using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1)))
                using (tbs.PushSequence())
                    tbs.WriteEncodedValue(nonce);
            }
        }
        // ResponseData is encoded before signing because the signature must cover exactly the
        // bytes embedded below.
        var tbsBytes = tbs.Encode();

        var basic = new AsnWriter(AsnEncodingRules.DER);
        using (basic.PushSequence())
        {
            basic.WriteEncodedValue(tbsBytes);
            using (basic.PushSequence())
            {
                // sha256WithRSAEncryption with NULL parameters, matching the SHA256 hash and Pkcs1
                // padding of the signature.
                basic.WriteObjectIdentifier(Sha256WithRsaOid);
                basic.WriteNull();
            }
            basic.WriteBitString(caKey.SignData(tbsBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // certs [0] carries the CA certificate, so a client can check the signature against
            // it.
            using (basic.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
            using (basic.PushSequence())
                basic.WriteEncodedValue(caCert.RawData);
        }
        return WriteResponse(ResponseStatus.Successful, basic.Encode());
    }

    // The version, the requestor name and the optional signature are skipped.
    private static (List<CertId>, byte[]?) ParseRequest(byte[] body)
    {
        var outer = new AsnReader(body, AsnEncodingRules.DER);
        var request = outer.ReadSequence();
        // Trailing bytes after the OCSPRequest throw, and the caller answers malformedRequest.
        outer.ThrowIfNotEmpty();
        var tbs = request.ReadSequence();
        while (tbs.PeekTag().TagClass == TagClass.ContextSpecific) tbs.ReadEncodedValue();
        var list = tbs.ReadSequence();
        var certIds = new List<CertId>();
        while (list.HasData)
        {
            // Only reqCert is read from each Request, so singleRequestExtensions are ignored.
            var encoded = list.ReadSequence().ReadEncodedValue().ToArray();
            var fields = new AsnReader(encoded, AsnEncodingRules.DER).ReadSequence();
            var hashOid = fields.ReadSequence().ReadObjectIdentifier();
            var nameHash = fields.ReadOctetString();
            var keyHash = fields.ReadOctetString();
            // ReadIntegerBytes gives the minimal two's-complement content, so serial 10 gives "0A"
            // and serial 128 gives "0080".
            var serial = Convert.ToHexString(fields.ReadIntegerBytes().Span);
            fields.ThrowIfNotEmpty();
            certIds.Add(new CertId(encoded, hashOid, nameHash, keyHash, serial));
        }
        byte[]? nonce = null;
        if (tbs.HasData)
        {
            // requestExtensions is an explicit [2] around the Extensions SEQUENCE.
            var extensions = tbs.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 2)).ReadSequence();
            while (extensions.HasData)
            {
                var extension = extensions.ReadEncodedValue().ToArray();
                // The whole Extension is kept, not only its value; if several nonces appear, the
                // last one wins.
                if (new AsnReader(extension, AsnEncodingRules.DER).ReadSequence().ReadObjectIdentifier() == NonceOid) nonce = extension;
            }
        }
        // Anything after the extensions, such as a second [2], throws.
        tbs.ThrowIfNotEmpty();
        return (certIds, nonce);
    }

    /// <summary>
    /// Null when the CertID's issuer hashes are not this CA's or this CA's slot issued no such
    /// serial. Serials compare as hex numbers, so case and leading zeros do not matter.
    /// </summary>
    private static IssuedCertificateRecord? FindRecord(CertId certId, PkiManifest manifest, CaSlotKind kind, X509Certificate2 caCert)
    {
        // Hashing with the CertID's own algorithm lets both SHA-1 and SHA-256 requests be compared
        // with this CA.
        byte[]? Hash(byte[] data) => certId.HashOid switch
        {
            Sha1Oid => SHA1.HashData(data),
            Sha256Oid => SHA256.HashData(data),
            _ => null,
        };
        var nameHash = Hash(caCert.SubjectName.RawData);
        var keyHash = Hash(caCert.PublicKey.EncodedKeyValue.RawData);
        // A mismatch means the CertID names another issuer, and it is answered as unknown.
        if (nameHash is null || keyHash is null || !nameHash.AsSpan().SequenceEqual(certId.IssuerNameHash) || !keyHash.AsSpan().SequenceEqual(certId.IssuerKeyHash))
            return null;
        // Trimming leading zeros makes "0080" from a request match "80" in the manifest. The slot
        // test keeps "0C", issued by InternalTls, from matching a CodeSigning query.
        return manifest.IssuedCertificates.FirstOrDefault(c => c.IssuerSlot == kind.ToString()
            && string.Equals(c.SerialNumber.TrimStart('0'), certId.SerialHex.TrimStart('0'), StringComparison.OrdinalIgnoreCase));
    }

    private static void WriteSingleResponse(AsnWriter writer, CertId certId, IssuedCertificateRecord? record, DateTimeOffset now)
    {
        using (writer.PushSequence())
        {
            writer.WriteEncodedValue(certId.Encoded);
            switch (record)
            {
                // unknown is [2] IMPLICIT NULL, encoded as 82 00.
                case null:
                    writer.WriteNull(new Asn1Tag(TagClass.ContextSpecific, 2));
                    break;
                // good is [0] IMPLICIT NULL, encoded as 80 00.
                case { Revoked: false }:
                    writer.WriteNull(new Asn1Tag(TagClass.ContextSpecific, 0));
                    break;
                default:
                    // revoked is [1] IMPLICIT RevokedInfo: revocationTime, then an optional
                    // explicit [0] CRLReason.
                    using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1)))
                    {
                        writer.WriteGeneralizedTime(record.RevokedAtUtc.GetValueOrDefault(), omitFractionalSeconds: true);
                        // The manifest number is written unchanged as the ENUMERATED value, so
                        // reason 1 encodes as A0 03 0A 01 01.
                        if (record.RevocationReason is { } reason)
                        {
                            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
                                writer.WriteEnumeratedValue((X509RevocationReason)reason);
                        }
                    }
                    break;
            }
            // This is thisUpdate; no nextUpdate is written.
            writer.WriteGeneralizedTime(now, omitFractionalSeconds: true);
        }
    }

    private static byte[] WriteResponse(ResponseStatus status, byte[]? basicResponse)
    {
        // OCSPResponse is responseStatus, then an optional explicit [0] ResponseBytes holding the
        // responseType OID and the DER BasicOCSPResponse inside an OCTET STRING.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteEnumeratedValue(status);
            if (basicResponse is not null)
            {
                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(BasicResponseOid);
                    writer.WriteOctetString(basicResponse);
                }
            }
        }
        return writer.Encode();
    }
}
