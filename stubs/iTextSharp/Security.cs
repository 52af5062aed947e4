// Stand-in for iTextSharp 5 (iTextSharp.text.pdf.security) with its GM extension: the external
// signature and time-stamp contracts, signing (CMS SignedData, or a GB/T 38540 / GM/T 0031
// electronic signature for a GM seal), two-step signing, and parsing and checking a signature.
// A signature's digest covers every byte before its revision plus the revision's record.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ESealASN1Lib;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using Org.BouncyCastle.Asn1.X9;

namespace iTextSharp.text.pdf.security
{
    /// <summary>
    /// Sign is the common path: it takes the appearance's field records, asks the stamper for the
    /// bytes so far and the JSON record of the new revision, digests both, and turns that digest
    /// into CMS signed attributes or a GM to-be-signed structure. When signing completes at once,
    /// the external signature signs those bytes, the signature is wrapped with an optional
    /// time-stamp, and the stamper writes the revision with the contents. PreSignBegin writes the
    /// revision without contents and returns the bytes to sign. PreSignEnd then reads the file
    /// named in PdfFile and rewrites its last block with the same record plus the contents, so the
    /// digest still matches.
    /// </summary>
    public interface IExternalSignature
    {
        /// <summary>"SHA-256" or "SM3".</summary>
        string GetHashAlgorithm();
        /// <summary>"RSA", "ECDSA" or "SM2".</summary>
        string GetEncryptionAlgorithm();
        /// <summary>Signs the message (hashing it with GetHashAlgorithm).</summary>
        byte[] Sign(byte[] message);
    }

    public interface ITSAClient
    {
        int GetTokenSizeEstimate();
        IDigest GetMessageDigest();
        /// <summary>An RFC 3161 time-stamp token (DER) over the imprint.</summary>
        byte[] GetTimeStampToken(byte[] imprint);
    }

    /// <summary>An RFC 3161 client over HTTP (application/timestamp-query), with basic authentication when an account is given.</summary>
    public class TSAClientBouncyCastle : ITSAClient
    {
        protected readonly string url, account, password;

        public TSAClientBouncyCastle(string url, string account = null, string password = null)
        {
            this.url = url; this.account = account; this.password = password;
        }

        public virtual int GetTokenSizeEstimate() => 4096;

        public virtual IDigest GetMessageDigest() => DigestUtilities.GetDigest("SHA-256");

        public virtual byte[] GetTimeStampToken(byte[] imprint)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            TimeStampRequest request = generator.Generate(TspAlgorithms.Sha256, imprint, BigInteger.ValueOf(DateTime.Now.Ticks));
            byte[] body = request.GetEncoded();
            var http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "POST";
            http.ContentType = "application/timestamp-query";
            http.Timeout = 30000;
            if (!string.IsNullOrEmpty(account))
                http.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account + ":" + password));
            using (var s = http.GetRequestStream()) s.Write(body, 0, body.Length);
            using (var response = http.GetResponse())
            using (var ms = new MemoryStream())
            {
                // The body is parsed as raw DER; iTextSharp's client also decodes a response whose
                // Content-Encoding is base64.
                response.GetResponseStream().CopyTo(ms);
                var tsResponse = new TimeStampResponse(ms.ToArray());
                tsResponse.Validate(request);
                if (tsResponse.TimeStampToken == null)
                    throw new IOException("时间戳服务未返回令牌: " + tsResponse.GetStatusString());
                return tsResponse.TimeStampToken.GetEncoded();
            }
        }
    }

    public enum CryptoStandard { CMS, CADES }

    /// <summary>Signature formats: CMS (CADES), GB/T 38540 V4 electronic signature (CNS_CADES_BES), GM/T 0031 one (HN_BES).</summary>
    public enum SignStandard { CADES, CNS_CADES_BES, HN_BES }

    [Serializable]
    public class PdfESealSimpleData
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Content { get; set; }
        public string Corp { get; set; }
        public string CorpUscc { get; set; }
        public string MakerName { get; set; }
        public DateTime? MakeTime { get; set; }
        public DateTime? NotBefore { get; set; }
        public DateTime? NotAfter { get; set; }
    }

    [Serializable]
    public class PdfESealDateData
    {
        public string Text { get; set; }
        public float FontSize { get; set; } = 9f;
        public bool FontBold { get; set; }
        public Color FontColor { get; set; } = Color.Red;
        /// <summary>Space between the seal and the date text, in points.</summary>
        public float Space { get; set; }
        /// <summary>How far the date text widens and heightens the seal's field (set when signing).</summary>
        public SizeF TextOffset { get; set; }
    }

    /// <summary>The first step of a two-step signing.</summary>
    [Serializable]
    public class PreSignResult
    {
        /// <summary>Base64 of the bytes to be signed with the signer's key.</summary>
        public string Hash { get; set; }
        /// <summary>The half-finished document.</summary>
        public string PdfFile { get; set; }
        public string FieldName { get; set; }
        public SignStandard Standard { get; set; }
    }

    public class VerificationOK
    {
        public override string ToString() => "OK";
    }

    /// <summary>Only PdfSignature's uncalled CheckRevocation uses this: it finds nothing.</summary>
    public class OcspVerifier
    {
        public OcspVerifier(object verifier, List<BasicOcspResp> ocsps) { }
        public List<VerificationOK> Verify(X509Certificate signCert, X509Certificate issuerCert, DateTime signDate) => new List<VerificationOK>();
    }

    /// <summary>Only PdfSignature's uncalled CheckRevocation uses this: it finds nothing.</summary>
    public class CrlVerifier
    {
        public CrlVerifier(object verifier, List<X509Crl> crls) { }
        public List<VerificationOK> Verify(X509Certificate signCert, X509Certificate issuerCert, DateTime signDate) => new List<VerificationOK>();
    }

    /// <summary>
    /// GetCRLURL always gives null in this stub; iTextSharp reads the URL from the certificate's
    /// CRL distribution points extension.
    /// </summary>
    public static class CertificateUtil
    {
        /// <summary>Only PdfSignature's uncalled CheckRevocation uses this.</summary>
        public static string GetCRLURL(X509Certificate certificate) => null;
    }

    public static class CertificateInfo
    {
        public class X509Name
        {
            readonly Org.BouncyCastle.Asn1.X509.X509Name name;
            internal X509Name(Org.BouncyCastle.Asn1.X509.X509Name name) { this.name = name; }
            public string GetField(string name)
            {
                var values = this.name.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.DefaultLookup[name.ToLowerInvariant()] as DerObjectIdentifier);
                return values.Count > 0 ? values[0].ToString() : null;
            }
        }
        public static X509Name GetIssuerFields(X509Certificate cert) => new X509Name(cert.IssuerDN);
        public static X509Name GetSubjectFields(X509Certificate cert) => new X509Name(cert.SubjectDN);
    }

    public static class MakeSignature
    {
        internal static byte[] Digest(string algorithm, byte[] prefix, string record)
        {
            IDigest digest = DigestUtilities.GetDigest(algorithm);
            byte[] recordBytes = Encoding.UTF8.GetBytes(record);
            digest.BlockUpdate(prefix, 0, prefix.Length);
            digest.BlockUpdate(recordBytes, 0, recordBytes.Length);
            return DigestUtilities.DoFinal(digest);
        }

        static Asn1Set SignedAttributes(byte[] digest, DateTime time) => new DerSet(
            new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
            new Attribute(CmsAttributes.SigningTime, new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(time.ToUniversalTime()))),
            new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(digest))));

        static DerObjectIdentifier EncryptionOid(string encryption) =>
            encryption == "RSA" ? PkcsObjectIdentifiers.RsaEncryption : encryption == "SM2" ? new DerObjectIdentifier("1.2.156.10197.1.501") : X9ObjectIdentifiers.IdECPublicKey;

        internal static string SignatureAlgorithmOid(IExternalSignature es) =>
            es.GetEncryptionAlgorithm() == "RSA" ? PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id : es.GetEncryptionAlgorithm() == "SM2" ? "1.2.156.10197.1.501" : X9ObjectIdentifiers.ECDsaWithSha256.Id;

        static byte[] TimeStamp(ITSAClient tsa, byte[] signature)
        {
            IDigest digest = tsa.GetMessageDigest();
            digest.BlockUpdate(signature, 0, signature.Length);
            return tsa.GetTimeStampToken(DigestUtilities.DoFinal(digest));
        }

        /// <summary>CMS SignedData (detached) from the signed attributes and their signature.</summary>
        static byte[] Cms(IList<X509Certificate> chain, IExternalSignature es, Asn1Set attributes, byte[] signature, ITSAClient tsa)
        {
            X509Certificate cert = chain[0];
            var digestAlg = new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(es.GetHashAlgorithm()), DerNull.Instance);
            Asn1Set unsigned = null;
            if (tsa != null)
            {
                var token = Asn1Object.FromByteArray(TimeStamp(tsa, signature));
                unsigned = new DerSet(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(token)));
            }
            var signerInfo = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(cert.IssuerDN, cert.SerialNumber)), digestAlg,
                attributes, new AlgorithmIdentifier(EncryptionOid(es.GetEncryptionAlgorithm()), DerNull.Instance), new DerOctetString(signature), unsigned);
            var certificates = new DerSet(chain.Select(c => (Asn1Encodable)X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(c.GetEncoded()))).ToArray());
            var signedData = new SignedData(new DerSet(digestAlg), new ContentInfo(CmsObjectIdentifiers.Data, null), certificates, null, new DerSet(signerInfo));
            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetDerEncoded();
        }

        /// <summary>A GM electronic signature from its to-be-signed bytes and their signature.</summary>
        static byte[] GMSignature(SignStandard standard, byte[] toSign, IList<X509Certificate> chain, IExternalSignature es, byte[] signature, ITSAClient tsa)
        {
            if (standard == SignStandard.HN_BES)
            {
                // GM/T 0031 keeps its time in the to-be-signed timeInfo
                return new DerSequence(Asn1Object.FromByteArray(toSign), new DerBitString(signature)).GetDerEncoded();
            }
            byte[] token = tsa == null ? null : TimeStamp(tsa, signature);
            return Asn1Converter.ToAsn1ESSignature(new SESSignatureDataEx
            {
                toSign = toSign, cert = chain[0].GetEncoded(), signatureAlgID = SignatureAlgorithmOid(es), signature = signature, timeStamp = token
            });
        }

        /// <summary>
        /// The to-be-signed part of a GM electronic signature over the document digest: GB/T 38540 V4
        /// TBS_Sign, or GM/T 0031 TBS_Sign (which carries the certificate and algorithm itself). The
        /// seal is embedded as it was given, so its maker's signature stays checkable.
        /// </summary>
        static byte[] GMToSign(SignStandard standard, byte[] seal, DateTime time, byte[] digest, PdfSignatureAppearance appearance, long length, IList<X509Certificate> chain, IExternalSignature es)
        {
            var property = new TBS_PropertyInfo
            {
                documentId = appearance.FieldName, documentCreateTime = time, documentParagraph = "page " + appearance.Page,
                documentLength = length.ToString(), documentDescription = appearance.Reason ?? "", documentProtectedRange = "0-" + length
            };
            string propertyInfo = BitConverter.ToString(Asn1Converter.ToSequenceData(property)).Replace("-", "");
            if (standard == SignStandard.HN_BES)
            {
                return new DerSequence(new DerInteger(1), Asn1Object.FromByteArray(seal),
                    new DerBitString(Encoding.ASCII.GetBytes(time.ToString("yyyy-MM-dd HH:mm:ss"))), new DerBitString(digest), new DerIA5String(propertyInfo),
                    new DerOctetString(chain[0].GetEncoded()), new DerObjectIdentifier(SignatureAlgorithmOid(es))).GetDerEncoded();
            }
            return new DerSequence(new DerInteger(4), Asn1Object.FromByteArray(seal), new DerGeneralizedTime(time.ToUniversalTime()),
                new DerBitString(digest), new DerIA5String(propertyInfo)).GetDerEncoded();
        }

        /// <summary>Signs the appearance's fields; returns Base64 of the bytes that were signed.</summary>
        public static string SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain,
            object crlList, object ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype, PdfESealSimpleData esealData)
        {
            // crlList, ocspClient, estimatedSize and sigtype are ignored here; in iTextSharp they
            // add CRLs and an OCSP response to the signature, size the space reserved for the
            // contents, and with CADES add the signing-certificate attribute.
            return Sign(sap, externalSignature, chain.ToList(), tsaClient, SignStandard.CADES, esealData, null, true);
        }

        /// <summary>Signs the appearance's fields with a GM electronic signature embedding the seal.</summary>
        public static string SignDetachedCHNStandard(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain,
            ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype, byte[] eseal, SignStandard standard)
        {
            return Sign(sap, externalSignature, chain.ToList(), tsaClient, standard, null, eseal, true);
        }

        /// <summary>Writes the document with the signature's revision but no contents; the signature comes in PreSignEnd.</summary>
        public static PreSignResult PreSignBegin(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain,
            ITSAClient tsaClient, int estimatedSize, SignStandard standard, PdfESealSimpleData esealData, byte[] eseal)
        {
            string hash = Sign(sap, externalSignature, chain.ToList(), tsaClient, standard, esealData, eseal, false);
            return new PreSignResult { Hash = hash, FieldName = sap.FieldName, Standard = standard };
        }

        static string Sign(PdfSignatureAppearance sap, IExternalSignature es, IList<X509Certificate> chain, ITSAClient tsa,
            SignStandard standard, PdfESealSimpleData esealData, byte[] eseal, bool complete)
        {
            DateTime time = sap.SignDate;
            var fields = sap.Fields(esealData, time);
            byte[] prefix = sap.Stamper.Prefix();
            string record = sap.Stamper.SignatureRecord(fields);
            byte[] digest = Digest(es.GetHashAlgorithm(), prefix, record);
            byte[] toSign = standard == SignStandard.CADES
                ? SignedAttributes(digest, time).GetDerEncoded()
                : GMToSign(standard, eseal, time, digest, sap, prefix.Length, chain, es);
            var contents = new Dictionary<string, string>();
            if (complete)
            {
                contents[sap.FieldName] = Convert.ToBase64String(Contents(standard, toSign, chain, es, es.Sign(toSign), tsa));
            }
            sap.Stamper.Write(prefix, record, contents);
            return Convert.ToBase64String(toSign);
        }

        static byte[] Contents(SignStandard standard, byte[] toSign, IList<X509Certificate> chain, IExternalSignature es, byte[] signature, ITSAClient tsa) =>
            standard == SignStandard.CADES
                ? Cms(chain, es, (Asn1Set)Asn1Object.FromByteArray(toSign), signature, tsa)
                : GMSignature(standard, toSign, chain, es, signature, tsa);

        /// <summary>Completes a two-step signing: puts the signature made over PreSignResult.Hash into the half-finished document.</summary>
        public static void PreSignEnd(IExternalSignature externalSignature, ICollection<X509Certificate> chain, PreSignResult preSign, byte[] signature, ITSAClient tsaClient)
        {
            byte[] data = File.ReadAllBytes(preSign.PdfFile);
            var last = RevisionBlock.ReadAll(data, out _).Last();
            byte[] contents = Contents(preSign.Standard, Convert.FromBase64String(preSign.Hash), chain.ToList(), externalSignature, signature, tsaClient);
            using (var fs = new FileStream(preSign.PdfFile, FileMode.Create, FileAccess.Write))
            {
                fs.Write(data, 0, (int)last.Start);
                byte[] block = RevisionBlock.Encode(last.R, new Dictionary<string, string> { { preSign.FieldName, Convert.ToBase64String(contents) } });
                fs.Write(block, 0, block.Length);
            }
        }
    }
}
