// Stand-in for UsbkeyFac's device certificate: a software key opened from a PKCS#12 file and its PIN
// stands in for the USB key, and signs with its private key through BouncyCastle.
using System;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace UsbkeyFac.Base
{
    /// <summary>The key device: its serial number and whether the PIN was accepted.</summary>
    public class UsbkeyDevice
    {
        public string SerialNumber { get; set; }
        public bool Logined { get; set; }
    }

    public class CertificateBase
    {
        readonly AsymmetricKeyParameter privateKey;
        readonly X509Certificate certificate;

        /// <summary>Opens the key in a PKCS#12 file with its PIN; a wrong PIN throws.</summary>
        public CertificateBase(string pkcs12File, string pin)
        {
            Pkcs12Store store;
            using (var fs = File.OpenRead(pkcs12File)) store = new Pkcs12Store(fs, (pin ?? "").ToCharArray());
            string alias = store.Aliases.Cast<string>().First(a => store.IsKeyEntry(a));
            privateKey = store.GetKey(alias).Key;
            certificate = store.GetCertificate(alias).Certificate;
            Device = new UsbkeyDevice { SerialNumber = "SOFT-" + Path.GetFileNameWithoutExtension(pkcs12File).ToUpperInvariant(), Logined = true };
        }

        public UsbkeyDevice Device { get; }
        public byte[] RawData => certificate.GetEncoded();
        public string Issuer => certificate.IssuerDN.ToString();
        public string Subject => certificate.SubjectDN.ToString();
        public DateTime NotBefore => certificate.NotBefore.ToLocalTime();
        public DateTime NotAfter => certificate.NotAfter.ToLocalTime();
        public string SerialNumber => certificate.SerialNumber.ToString(16).ToUpperInvariant();
        /// <summary>"RSA", "SM2" or "ECDSA".</summary>
        public string CertificateTypeFlag => EncryptionAlgorithm;
        /// <summary>The holder's name (subject CN).</summary>
        public string Company => certificate.SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN).Cast<object>().FirstOrDefault()?.ToString();

        internal string EncryptionAlgorithm => privateKey is RsaKeyParameters ? "RSA"
            : privateKey is ECPrivateKeyParameters ec && ec.Parameters.Curve.Equals(Org.BouncyCastle.Asn1.GM.GMNamedCurves.GetByName("sm2p256v1").Curve) ? "SM2" : "ECDSA";

        internal string HashAlgorithm => EncryptionAlgorithm == "SM2" ? "SM3" : "SHA-256";

        internal byte[] Sign(byte[] message)
        {
            if (!Device.Logined) throw new InvalidOperationException("设备未登录.");
            ISigner signer = SignerUtilities.GetSigner(HashAlgorithm.Replace("-", "") + "WITH" + EncryptionAlgorithm);
            signer.Init(true, privateKey);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }
}

namespace Functions
{
    /// <summary>The external signature over the key's certificate.</summary>
    public class CrpytokiUsbkeySignature : IExternalSignature
    {
        readonly UsbkeyFac.Base.CertificateBase cert;
        public CrpytokiUsbkeySignature(UsbkeyFac.Base.CertificateBase cert) { this.cert = cert; }
        public string GetHashAlgorithm() => cert.HashAlgorithm;
        public string GetEncryptionAlgorithm() => cert.EncryptionAlgorithm;
        public byte[] Sign(byte[] message) => cert.Sign(message);
    }
}
