/*
 * Exercises the core PdfSignature API with software RSA keys from the shared test CA. It covers
 * signing from bytes, a stream and a file, verification results and failure reasons, exporting a
 * revision, stamping images, encryption, name and id helpers, and reading a P7B chain.
 * VerifyResult is "1" for a passed signature, "2" for a failed one and "3" when signature checking
 * is switched off. Tests share the static Key and the temp Dir from SigningKeys, and each instance
 * gets its own signer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.sm2;
using iTextSharp.text.exceptions;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509.Store;
using Xunit;
using static Security.Tests.iTextSharpsm2.SigningKeys;

namespace Security.Tests.iTextSharpsm2
{
    public class PdfSignatureTests
    {
        static readonly UsbkeyFac.Base.CertificateBase Key = NewKey("Signer One");
        readonly PdfSignature signer = new PdfSignature();

        /// <summary>
        /// Written as a method so it can be passed to Select. It fails unless there is exactly one
        /// result.
        /// </summary>
        static PdfSignature.VerifyBaseData Single(List<PdfSignature.VerifyBaseData> results) => Assert.Single(results);

        [Fact]
        public void SignsInEveryFormAndVerifies()
        {
            byte[] fromBytes = signer.SignPdfDocument(Pdf(), null, Key, SealAt("100,200,1"));
            byte[] fromStream = signer.SignPdfDocument(new MemoryStream(Pdf()), null, Key, SealAt("100,200,1"));
            string pdfFile = Path.Combine(Dir, "plain.pdf");
            File.WriteAllBytes(pdfFile, Pdf());
            var info = SealAt("50,60,1");
            // The file overload returns the path of the signed file. info is kept so that the
            // OriginalHash filled in during signing can be checked afterwards.
            string fromFile = signer.SignPdfDocument(pdfFile, null, Key, info);

            // All three input forms must give the same passed result for the same key, page and
            // reason.
            foreach (var result in new[] { signer.VerifyPdfDocument(fromBytes, null), signer.VerifyPdfDocument(fromStream, null), signer.VerifyPdfDocument(fromFile, null, null) }.Select(Single))
            {
                Assert.Equal("1", result.VerifyResult);
                Assert.True(PdfSignature.IsMineSign(result.SignatureName));
                // PageIndex is zero-based: page 1 in "100,200,1" gives 0.
                Assert.Equal(0, result.PageIndex);
                Assert.True(result.SignatureVisible);
                Assert.Equal(Key.RawData, result.Certificate);
                Assert.Equal("审批通过", result.Reason);
            }
            var fileResult = Single(signer.VerifyPdfDocument(fromFile, null, null));
            Assert.Equal(50, fileResult.SignBlockPosition.X);
            // The 40 mm seal width converts to points as 40 / 25.4 * 72 ≈ 113.39, compared to two
            // decimals.
            Assert.Equal(40 / 25.4f * 72, fileResult.SignBlockPosition.Width, 2);
            Assert.NotNull(info.OriginalHash);
        }

        [Fact]
        public void ChangedByteFailsVerification()
        {
            byte[] signedPdf = signer.SignPdfDocument(Pdf(), null, Key, SealAt("100,200,1"));
            // Byte 20 lies inside the catalog object of the original document, which the signature
            // covers, so the digest no longer matches.
            signedPdf[20] ^= 1;

            var result = Single(signer.VerifyPdfDocument(signedPdf, null));

            Assert.Equal("2", result.VerifyResult);
            Assert.Contains("文档未通过签名验证", result.Reason);
        }

        [Fact]
        public void CertificateProblemsFailVerification()
        {
            // The certificate was valid from two years ago until one year ago, so it had expired
            // at signing time.
            var expired = NewKey("Old Signer", DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddYears(-1));
            var outside = Single(signer.VerifyPdfDocument(signer.SignPdfDocument(Pdf(), null, expired, SealAt("1,1,1")), null));
            Assert.Equal("2", outside.VerifyResult);
            Assert.Contains("证书未生效或已过期", outside.Reason);

            // trusted: false issues the certificate from a throwaway CA that is not in the trust
            // folder.
            var stranger = NewKey("Stranger", trusted: false);
            var untrusted = Single(signer.VerifyPdfDocument(signer.SignPdfDocument(Pdf(), null, stranger, SealAt("1,1,1")), null));
            Assert.Contains("未找到受信任的颁发者", untrusted.Reason);

            var revokedKey = NewKey("Revoked Signer");
            // The CRL puts the revocation one hour before the signature, so verification reports
            // the certificate as revoked before signing.
            Revoke(revokedKey, DateTime.Now.AddHours(-1));
            var revoked = Single(signer.VerifyPdfDocument(signer.SignPdfDocument(Pdf(), null, revokedKey, SealAt("1,1,1")), null));
            Assert.Contains("签章前证书已吊销", revoked.Reason);

            // verification switched off leaves the result unchecked
            var unchecked_ = Single(signer.VerifyPdfDocument(signer.SignPdfDocument(Pdf(), null, revokedKey, SealAt("1,1,1")), new PdfSignature.VerifySetting { VerifySignature = false }));
            // Even for the revoked key, switching off VerifySignature gives "3" rather than "2".
            Assert.Equal("3", unchecked_.VerifyResult);
        }

        [Fact]
        public void VerifyNamesMustExist()
        {
            byte[] signedPdf = signer.SignPdfDocument(Pdf(), null, Key, SealAt("1,1,1"));
            // A name in VerifyNames with no matching signature throws, and the message shows the
            // name in brackets.
            var ex = Assert.Throws<ArgumentException>(() => signer.VerifyPdfDocument(signedPdf, new PdfSignature.VerifySetting { VerifyNames = new List<string> { "nobody" } }));
            Assert.Contains("[nobody]", ex.Message);
            // An unsigned PDF gives an empty list, not an exception.
            Assert.Empty(signer.VerifyPdfDocument(Pdf(), null));
        }

        [Fact]
        public void ExportsASignaturesRevision()
        {
            byte[] once = signer.SignPdfDocument(Pdf(), null, Key, SealAt("1,1,1"));
            // Signing the signed bytes again adds a second revision. Both signatures verify, and
            // the first revision can be exported back.
            byte[] twice = signer.SignPdfDocument(once, null, Key, SealAt("200,1,1"));
            string source = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(source, twice);
            var results = signer.VerifyPdfDocument(twice, null);
            Assert.Equal(new[] { "1", "1" }, results.Select(r => r.VerifyResult));
            string first = results[0].SignatureName;
            string byName = Path.Combine(Dir, "by-name.pdf"), byPosition = Path.Combine(Dir, "by-position.pdf");

            PdfSignature.ExportSignatureVersion(first, byName, source);
            // Cutting the file at once.Length must give the same bytes as exporting by the first
            // signature's name.
            PdfSignature.ExportSignatureVersion(once.Length, byPosition, source);

            Assert.Equal(once, File.ReadAllBytes(byName));
            Assert.Equal(once, File.ReadAllBytes(byPosition));
            Assert.Contains("不存在名称为[x]的签名", Assert.Throws<Exception>(() => PdfSignature.ExportSignatureVersion("x", byName, source)).Message);
            // A position of 0 or past the file's end is refused with an exception.
            Assert.Contains("不应小于1", Assert.Throws<Exception>(() => PdfSignature.ExportSignatureVersion(0, byName, source)).Message);
            Assert.Contains("不应大于文件总长度", Assert.Throws<Exception>(() => PdfSignature.ExportSignatureVersion(twice.Length + 1, byName, source)).Message);
        }

        [Fact]
        public void AddsImagesAndRefusesBadPlacements()
        {
            // Each position is "x,y,page". Here the image goes on both pages of a two-page PDF, 30
            // by 30 in size.
            byte[] stamped = signer.AddImageToPdf(Pdf(2), null, new[] { "10,20,1", "30,40,2" }, SealPicture(), 30, 30, false);
            Assert.True(stamped.Length > Pdf(2).Length);
            string file = Path.Combine(Dir, "img.pdf");
            File.WriteAllBytes(file, Pdf());
            Assert.True(File.Exists(signer.AddImageToPdf(file, null, new[] { "1,1,1" }, SealPicture(), 10, 10, true)));

            // A position with two parts, a zero width and a null image are each refused before
            // stamping.
            Assert.Throws<ArgumentException>(() => signer.AddImageToPdf(Pdf(), null, new[] { "10,20" }, SealPicture(), 30, 30, false));
            Assert.Throws<ArgumentException>(() => signer.AddImageToPdf(Pdf(), null, new[] { "10,20,1" }, SealPicture(), 0, 30, false));
            Assert.Throws<ArgumentNullException>(() => signer.AddImageToPdf(Pdf(), null, new[] { "10,20,1" }, null, 30, 30, false));
            // stamping rewrites the document, so an earlier signature no longer verifies
            byte[] signedThenStamped = signer.AddImageToPdf(signer.SignPdfDocument(Pdf(), null, Key, SealAt("1,1,1")), null, new[] { "1,1,1" }, SealPicture(), 10, 10, false);
            Assert.Equal("2", Single(signer.VerifyPdfDocument(signedThenStamped, null)).VerifyResult);
        }

        [Fact]
        public void EncryptedDocumentIsRecognisedAndNotSigned()
        {
            Assert.False(signer.IsDocumentEncrypted(Pdf()));
            // Encryption with only the owner password is enough for IsDocumentEncrypted to report
            // true.
            byte[] encrypted = signer.EncryptionPdf(Pdf(), "owner-secret");
            Assert.True(signer.IsDocumentEncrypted(encrypted));
            string file = Path.Combine(Dir, "enc.pdf");
            File.WriteAllBytes(file, Pdf());
            Assert.True(signer.IsDocumentEncrypted(signer.EncryptionPdf(file, "owner-secret")));

            // the password opens it, and then its permissions refuse the signature
            Assert.Throws<BadPasswordException>(() => signer.SignPdfDocument(encrypted, null, Key, SealAt("1,1,1")));
            var ex = Assert.Throws<InvalidOperationException>(() => signer.SignPdfDocument(encrypted, "owner-secret", Key, SealAt("1,1,1")));
            Assert.Contains("无法进行签章或撤销操作", ex.Message);
        }

        [Fact]
        public void NameAndIdHelpers()
        {
            // The prefix match ignores case. A bare prefix with nothing after it and foreign names
            // do not count as the program's own.
            Assert.True(PdfSignature.IsMineSign("raldatiaSOFT_V2ABC"));
            Assert.False(PdfSignature.IsMineSign("RALDATIASOFT"));
            Assert.False(PdfSignature.IsMineSign("Signature1"));
            // Saddle names carry "_S_" before the page suffix; the same name without it is not a
            // saddle signature.
            Assert.True(PdfSignature.IsMineSaddleSign("RALDATIASOFT_V2ABC_S_1"));
            Assert.False(PdfSignature.IsMineSaddleSign("RALDATIASOFT_V2ABC_1"));

            var merged = new List<string>();
            // Other saddle names with the same base as the chosen one move into merged, and kept
            // holds the chosen name plus unrelated names. For example, S, S_1, S_2 and Other with
            // S_1 chosen give kept [S_1, Other] and merged [S, S_2].
            var kept = PdfSignature.MergeMineSignature(new List<string> { "RALDATIAA_V2X_S", "RALDATIAA_V2X_S_1", "RALDATIAA_V2X_S_2", "Other" }, "RALDATIAA_V2X_S_1", ref merged);
            Assert.Equal(new[] { "RALDATIAA_V2X_S_1", "Other" }, kept);
            Assert.Equal(new[] { "RALDATIAA_V2X_S", "RALDATIAA_V2X_S_2" }, merged);

            DateTime before = DateTime.Now.AddMilliseconds(-1);
            // A time id decodes back to the moment it was made, so it falls between a point taken
            // just before and now.
            DateTime fromId = PdfSignature.GetTimeIdDate(PdfSignature.GetTimeId());
            Assert.InRange(fromId, before, DateTime.Now);

            // Bytes that are not base64, or do not start with 0x30 (the DER SEQUENCE tag), fall
            // back to "V2".
            Assert.Equal("V2", new PdfSignature().GetSignLabelVer(Convert.ToBase64String(new byte[] { 1, 2, 3 })));
            Assert.Equal("V2", new PdfSignature().GetSignLabelVer("not base64!"));
            Assert.Equal("V4", new PdfSignature().GetSignLabelVer(Convert.ToBase64String(new byte[] { 0x30, 0x01, 0x00 })));
            Assert.StartsWith(Path.GetTempPath(), new PdfSignature().GetPdfTempFilePath());
        }

        [Fact]
        public void ReadsACertificateChainFromP7b()
        {
            var gen = new CmsSignedDataGenerator();
            // A certificates-only CMS structure holding the test CA and one other certificate
            // serves as the P7B input.
            gen.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { Ca, TestKeys.NewCertificate(TestKeys.NewRsaKey(), "Other") })));
            string p7b = Convert.ToBase64String(gen.Generate(new CmsProcessableByteArray(new byte[0]), false).GetEncoded());

            // Both certificates come back from the base64 P7B, including one equal to the CA.
            var chain = PdfSignature.GetCertificateChain(p7b);

            Assert.Equal(2, chain.Length);
            Assert.Contains(chain, c => c.Equals(Ca));
        }
    }
}
