// Stand-in for UsbkeyFac's checks: validity times, the certificate chain against the certificates in
// the TrustCerts folder beside the program, revocation against the CRL files in the CRL folder beside
// the program, the GM seal version and the GM seal check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ESealASN1Lib;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace UsbkeyFac
{
    public static class Common
    {
        public static string TrustFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrustCerts");
        public static string CrlFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CRL");

        public static bool VerifyTimeIn(DateTime start, DateTime end, DateTime time) =>
            start.ToUniversalTime() <= time.ToUniversalTime() && time.ToUniversalTime() <= end.ToUniversalTime();

        public static DateTime ToLocalTime(DateTime time) => time.ToLocalTime();

        static IEnumerable<X509Certificate> TrustedCertificates()
        {
            if (!Directory.Exists(TrustFolder)) yield break;
            var parser = new X509CertificateParser();
            foreach (var file in Directory.GetFiles(TrustFolder))
            {
                X509Certificate cert = null;
                try { cert = parser.ReadCertificate(File.ReadAllBytes(file)); } catch { }
                if (cert != null) yield return cert;
            }
        }

        static X509Certificate TrustedIssuer(X509Certificate cert) => TrustedCertificates().FirstOrDefault(t =>
        {
            if (!t.SubjectDN.Equivalent(cert.IssuerDN)) return false;
            try { cert.Verify(t.GetPublicKey()); return true; } catch { return false; }
        });

        /// <summary>Checks the certificate's validity at the time and its issuer's signature against a trusted certificate; throws when either fails.</summary>
        public static bool VerifyCertChain(byte[] certificate, DateTime time)
        {
            var cert = new X509CertificateParser().ReadCertificate(certificate);
            if (!VerifyTimeIn(cert.NotBefore, cert.NotAfter, time)) throw new Exception("证书在签署时间不在有效期内。");
            var issuer = TrustedIssuer(cert);
            if (issuer == null) throw new Exception("证书链验证失败，未找到受信任的颁发者[" + cert.IssuerDN + "]。");
            if (!VerifyTimeIn(issuer.NotBefore, issuer.NotAfter, time)) throw new Exception("颁发者证书在签署时间不在有效期内。");
            return true;
        }

        /// <summary>True when a CRL of the certificate's issuer lists it; revokeTime is then its revocation time.</summary>
        public static bool VerifyCertRevoke(byte[] certificate, ref DateTime revokeTime)
        {
            if (!Directory.Exists(CrlFolder)) return false;
            var cert = new X509CertificateParser().ReadCertificate(certificate);
            var issuer = TrustedIssuer(cert);
            var parser = new X509CrlParser();
            foreach (var file in Directory.GetFiles(CrlFolder))
            {
                X509Crl crl;
                try { crl = parser.ReadCrl(File.ReadAllBytes(file)); } catch { continue; }
                if (crl == null || !crl.IssuerDN.Equivalent(cert.IssuerDN)) continue;
                // a CRL that its issuer did not sign is not taken
                try { if (issuer != null) crl.Verify(issuer.GetPublicKey()); } catch (Exception) { continue; }
                var entry = crl.GetRevokedCertificate(cert.SerialNumber);
                if (entry != null)
                {
                    revokeTime = entry.RevocationDate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The GM seal's version: 4 for GB/T 38540, 3 for GM/T 0031 data labelled 4, else the header's; -1 with the error when it is no GM seal.</summary>
        public static int GetGMESealVer(byte[] eseal, bool isSeal, out string error)
        {
            error = null;
            try
            {
                int ver = Asn1Converter.GetDataVersion(eseal, isSeal);
                return ver == 4444 ? 3 : ver;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return -1;
            }
        }
    }
}

namespace UsbkeyFac.Utils
{
    public static class CertificateUtils
    {
        public static X509Certificate2 GetCertificate(byte[] rawData) => new X509Certificate2(rawData);

        public static string GetGetCertificateCN(X500DistinguishedName name)
        {
            var dn = Org.BouncyCastle.Asn1.X509.X509Name.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(name.RawData));
            return dn.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN).Cast<object>().FirstOrDefault()?.ToString();
        }
    }
}

namespace UsbkeyFac.GM
{
    public static class ESealVerify
    {
        /// <summary>
        /// Checks a GM seal at a signing: the maker's signature over the seal information, the seal's
        /// validity at the signing time, and the signer's certificate among the seal's certificates.
        /// Throws with the reason when a check fails.
        /// </summary>
        public static bool VerifyESeal(SESealData eseal, byte[] signerCert, DateTime signTime)
        {
            var maker = new X509CertificateParser().ReadCertificate(eseal.cert);
            var verifier = eseal.signAlgID == "1.2.156.10197.1.501" ? SignerUtilities.GetSigner("SM3WITHSM2") : SignerUtilities.GetSigner(new Org.BouncyCastle.Asn1.DerObjectIdentifier(eseal.signAlgID));
            verifier.Init(false, maker.GetPublicKey());
            verifier.BlockUpdate(eseal.eSealInfoData, 0, eseal.eSealInfoData.Length);
            if (!verifier.VerifySignature(eseal.signedValue)) throw new Exception("电子印章的制章签名未通过验证。");

            var property = eseal.eSealInfo.property;
            if (!Common.VerifyTimeIn(property.validStart, property.validEnd, signTime)) throw new Exception("签章时电子印章不在有效期内。");

            bool listed = (property.certList ?? new List<object>()).Any(item =>
            {
                if (item is byte[] bytes) return bytes.SequenceEqual(signerCert);
                if (item is SES_Cert_CertDigestObj digest)
                {
                    var d = DigestUtilities.GetDigest(digest.type);
                    d.BlockUpdate(signerCert, 0, signerCert.Length);
                    return DigestUtilities.DoFinal(d).SequenceEqual(digest.value);
                }
                return false;
            });
            if (!listed) throw new Exception("签章人证书不在电子印章的证书列表中。");
            return true;
        }
    }
}

namespace UsbkeyFac.Network
{
    /// <summary>
    /// The BJCA time-stamp client: RFC 3161 at the URL given, by default the one in the environment
    /// variable USBKEYFAC_TSA_URL, else http://127.0.0.1:8095/ on this machine.
    /// </summary>
    public class TSAClientBjca : iTextSharp.text.pdf.security.TSAClientBouncyCastle
    {
        public TSAClientBjca() : this(Environment.GetEnvironmentVariable("USBKEYFAC_TSA_URL") ?? "http://127.0.0.1:8095/") { }
        public TSAClientBjca(string url) : base(url) { }
    }
}
