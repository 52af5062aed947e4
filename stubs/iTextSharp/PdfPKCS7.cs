// Stand-in for iTextSharp 5's PdfPKCS7 with its GM extension: reads a signature's contents (CMS
// SignedData, or a GM electronic signature) and checks it against the document.
using System;
using System.Collections;
using System.Linq;
using System.Text;
using ESealASN1Lib;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;

namespace iTextSharp.text.pdf.security
{
    /// <summary>
    /// Read first tries the contents as CMS SignedData and, when that constructor throws and the
    /// bytes parse as a GM electronic signature, builds the GM form instead. Both forms keep the
    /// document bytes, the start of the signed revision and that revision's record, so Verify can
    /// recompute the digest over the same bytes that MakeSignature digested. Verify compares that
    /// digest with the one the signature claims before it checks the signer's signature.
    /// </summary>
    public class PdfPKCS7
    {
        readonly byte[] document;
        readonly long revisionStart;
        readonly string record;
        readonly SignerInformation signer;
        readonly SESSignatureData gm;

        internal PdfPKCS7(byte[] contents, SignatureFieldRecord field, byte[] document, long revisionStart, string record)
        {
            this.document = document;
            this.revisionStart = revisionStart;
            this.record = record;
            Reason = field.Reason;
            Location = field.Location;
            SignDate = field.Time;
            PdfESealSimpleData = field.ESealSimpleData;
            var info = ContentInfo.GetInstance(Asn1Object.FromByteArray(contents));
            if (info.ContentType.Equals(CmsObjectIdentifiers.SignedData))
            {
                var cms = new CmsSignedData(contents);
                signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().First();
                SigningCertificate = cms.GetCertificates("COLLECTION").GetMatches(signer.SignerID).Cast<X509Certificate>().FirstOrDefault();
                var stamp = signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
                if (stamp != null) TimeStampToken = new TimeStampToken(ContentInfo.GetInstance(stamp.AttrValues[0]));
            }
            else
            {
                throw new ArgumentException("not CMS");
            }
        }

        /// <summary>A GM electronic signature (GB/T 38540 V4, or GM/T 0031 read as V4).</summary>
        internal PdfPKCS7(SESSignatureData gmSignature, byte[] contents, SignatureFieldRecord field, byte[] document, long revisionStart, string record)
        {
            this.document = document;
            this.revisionStart = revisionStart;
            this.record = record;
            gm = gmSignature;
            GMSignatureData = contents;
            Reason = field.Reason;
            Location = field.Location;
            SignDate = field.Time;
            PdfESealSimpleData = field.ESealSimpleData;
            SigningCertificate = new X509CertificateParser().ReadCertificate(gm.cert);
            if (gm.timeStamp != null) TimeStampToken = new TimeStampToken(new CmsSignedData(gm.timeStamp));
        }

        internal static PdfPKCS7 Read(byte[] contents, SignatureFieldRecord field, byte[] document, long revisionStart, string record)
        {
            try
            {
                return new PdfPKCS7(contents, field, document, revisionStart, record);
            }
            catch (Exception) when (Gm(contents) is SESSignatureData gm)
            {
                return new PdfPKCS7(gm, contents, field, document, revisionStart, record);
            }
        }

        static SESSignatureData Gm(byte[] contents)
        {
            try { return Asn1Converter.FromAsn1ESSignature(contents); } catch { return null; }
        }

        public string Reason { get; }
        public string Location { get; }
        public DateTime SignDate { get; }
        public X509Certificate SigningCertificate { get; }
        public PdfESealSimpleData PdfESealSimpleData { get; }
        public bool IsGMSignature => gm != null;
        public byte[] GMSignatureData { get; }
        public TimeStampToken TimeStampToken { get; }
        public DateTime TimeStampDate => TimeStampToken?.TimeStampInfo.GenTime ?? DateTime.MaxValue;
        /// <summary>
        /// Ocsp and CRLs are always null in this stub, even when the signature carries them;
        /// iTextSharp's PdfPKCS7 gives the OCSP response and CRLs embedded in the signature.
        /// </summary>
        public BasicOcspResp Ocsp => null;
        public ICollection CRLs => null;

        /// <summary>True when there is a certificate and a digest to check.</summary>
        public bool IsSupportVerify => SigningCertificate != null && (signer?.SignedAttributes?[CmsAttributes.MessageDigest] != null || gm?.toSign?.dataHash != null);

        string DigestAlgorithm => gm != null
            ? (gm.signatureAlgID == "1.2.156.10197.1.501" ? "SM3" : "SHA-256")
            : DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(signer.DigestAlgOid));

        byte[] SignedBytes => gm != null ? gm.toSignData : signer.GetEncodedSignedAttributes();

        byte[] SignatureValue => gm != null ? gm.signature : signer.GetSignature();

        /// <summary>Recomputes the document digest and checks it and the signer's signature.</summary>
        public bool Verify()
        {
            byte[] prefix = new byte[revisionStart];
            Array.Copy(document, prefix, revisionStart);
            byte[] digest = MakeSignature.Digest(DigestAlgorithm, prefix, record);
            byte[] claimed = gm != null
                ? gm.toSign.dataHash
                : Asn1OctetString.GetInstance(signer.SignedAttributes[CmsAttributes.MessageDigest].AttrValues[0]).GetOctets();
            if (!Org.BouncyCastle.Utilities.Arrays.AreEqual(digest, claimed)) return false;
            string algorithm = DigestAlgorithm.Replace("-", "") + "WITH" + (SigningCertificate.GetPublicKey() is Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters ? "RSA" : gm?.signatureAlgID == "1.2.156.10197.1.501" || signer?.EncryptionAlgOid == "1.2.156.10197.1.501" ? "SM2" : "ECDSA");
            ISigner verifier = SignerUtilities.GetSigner(algorithm);
            verifier.Init(false, SigningCertificate.GetPublicKey());
            byte[] signed = SignedBytes;
            verifier.BlockUpdate(signed, 0, signed.Length);
            return verifier.VerifySignature(SignatureValue);
        }

        /// <summary>True when the time-stamp token's imprint is the digest of the signature value.</summary>
        public bool VerifyTimestampImprint()
        {
            if (TimeStampToken == null) return false;
            var info = TimeStampToken.TimeStampInfo;
            IDigest digest = DigestUtilities.GetDigest(info.MessageImprintAlgOid);
            byte[] value = SignatureValue;
            digest.BlockUpdate(value, 0, value.Length);
            return Org.BouncyCastle.Utilities.Arrays.AreEqual(DigestUtilities.DoFinal(digest), info.GetMessageImprintDigest());
        }
    }
}
