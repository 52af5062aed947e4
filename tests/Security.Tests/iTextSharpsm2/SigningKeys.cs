/*
 * Shared fixture for the signing tests. It makes a fresh RSA test CA, installs its certificate in
 * the program's trust folder, and issues PKCS#12 software keys and CRLs on request. It also builds
 * minimal PDFs, a seal picture and seal placement data. Files go under a temp Dir unique to each
 * run. The static fields and constructor run on first use of the class, so the CA is installed
 * before any test signs or verifies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using iTextSharp.sm2;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using UsbkeyFac.Base;

namespace Security.Tests.iTextSharpsm2
{
    /// <summary>
    /// A CA trusted in the program's TrustCerts folder, software keys it issued (PKCS#12 with PIN
    /// "1234"), a small PDF and a seal picture.
    /// </summary>
    public static class SigningKeys
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "signing-keys-" + Guid.NewGuid().ToString("N"));
        public static readonly AsymmetricCipherKeyPair CaKey = TestKeys.NewRsaKey();
        public static readonly X509Certificate Ca = TestKeys.NewCertificate(CaKey, "Test CA");

        /// <summary>
        /// Static field initializers run before this body, so Ca already exists when its
        /// certificate is written.
        /// </summary>
        static SigningKeys()
        {
            Directory.CreateDirectory(Dir);
            string trust = UsbkeyFac.Common.TrustFolder;
            Directory.CreateDirectory(trust);
            File.WriteAllBytes(Path.Combine(trust, "test-ca.cer"), Ca.GetEncoded());
        }

        /// <summary>A key issued by the CA (or by an untrusted one), opened as the device would be.</summary>
        public static CertificateBase NewKey(string holder, DateTime? notBefore = null, DateTime? notAfter = null, bool trusted = true)
        {
            var key = TestKeys.NewRsaKey();
            // An untrusted key gets a throwaway issuer key and an "Unknown CA" issuer name, so no
            // certificate in the trust folder can chain to it.
            var issuerKey = trusted ? CaKey : TestKeys.NewRsaKey();
            var cert = TestKeys.NewCertificate(key, holder, issuerKey, trusted ? "Test CA" : "Unknown CA", notBefore, notAfter);
            string file = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".p12");
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(cert) });
            using (var fs = File.Create(file)) store.Save(fs, "1234".ToCharArray(), new SecureRandom());
            // The PKCS#12 file is opened with the same PIN it was saved with.
            return new CertificateBase(file, "1234");
        }

        /// <summary>Revokes the key's certificate at the time, in a CRL of the CA in the program's CRL folder.</summary>
        public static void Revoke(CertificateBase key, DateTime when)
        {
            var gen = new X509V2CrlGenerator();
            gen.SetIssuerDN(Ca.SubjectDN);
            gen.SetThisUpdate(DateTime.UtcNow.AddDays(-1));
            gen.SetNextUpdate(DateTime.UtcNow.AddDays(30));
            // SerialNumber is parsed as hex for the entry. The CRL is valid from yesterday to 30
            // days ahead and is signed by CaKey.
            gen.AddCrlEntry(new BigInteger(key.SerialNumber, 16), when.ToUniversalTime(), CrlReason.KeyCompromise);
            Directory.CreateDirectory(UsbkeyFac.Common.CrlFolder);
            // The file is named by serial number, so each revoked key gets its own CRL file.
            File.WriteAllBytes(Path.Combine(UsbkeyFac.Common.CrlFolder, key.SerialNumber + ".crl"),
                gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", CaKey.Private)).GetEncoded());
        }

        public static byte[] Pdf(int pages = 1)
        {
            // Objects are numbered 1 for the catalog, 2 for the page tree, and 3 onward for the
            // pages. For example, pages = 2 writes page objects 3 and 4, each with an A4 media box
            // of 595 by 842 points.
            var sb = new StringBuilder("%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Count " + pages + " >> endobj\n");
            for (int i = 0; i < pages; i++) sb.Append(3 + i).Append(" 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >> endobj\n");
            return Encoding.ASCII.GetBytes(sb.Append("trailer << /Root 1 0 R >>\n%%EOF\n").ToString());
        }

        public static byte[] SealPicture()
        {
            using (var bmp = new Bitmap(80, 80))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                // The picture is an 80 by 80 PNG of a red circle on white.
                g.DrawEllipse(Pens.Red, 4, 4, 72, 72);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Each position is "x,y,page". The 40 by 40 seal size is converted from millimetres in the
        /// width checks, and the reason text is what verification tests expect back.
        /// </summary>
        public static PdfSignature.SignBaseData SealAt(params string[] positions) => new PdfSignature.SignBaseData
        {
            UsbkeyType = "SOFT", Reason = "审批通过", Location = "测试", SignTime = DateTime.Now, Seal = SealPicture(),
            SealSpecificationWidth = 40, SealSpecificationHeight = 40, SealPositions = new List<string>(positions)
        };
    }
}
