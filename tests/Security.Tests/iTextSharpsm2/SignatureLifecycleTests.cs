/*
 * Covers multi-step signing workflows: saddle seals spread across pages, two-step signing where
 * the hash is signed outside PdfSignature, removing signatures and the cases where removal is
 * refused, and the lock set by a last signature. Alice and Bob are separate keys from the trusted
 * test CA. Save writes bytes to a unique file in the shared temp Dir, because removal and the file
 * overloads take paths. Passed asserts a "1" result and puts the signature name and reason in the
 * failure message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Functions;
using iTextSharp.sm2;
using Xunit;
using static Security.Tests.iTextSharpsm2.SigningKeys;

namespace Security.Tests.iTextSharpsm2
{
    public class SignatureLifecycleTests
    {
        static readonly UsbkeyFac.Base.CertificateBase Alice = NewKey("Alice");
        static readonly UsbkeyFac.Base.CertificateBase Bob = NewKey("Bob");
        readonly PdfSignature signer = new PdfSignature();

        static void Passed(PdfSignature.VerifyBaseData result) => Assert.True(result.VerifyResult == "1", result.SignatureName + ": " + result.Reason);

        static string Save(byte[] pdf)
        {
            string file = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(file, pdf);
            return file;
        }

        [Fact]
        public void SaddleSealAppearsOnEveryPageUnderOneSignature()
        {
            // There is one placement per page at the same spot on pages 1 to 3. Only the first
            // carries date text, yet every widget's height includes it.
            var pages = new List<PdfSignature.SignBaseData> { SealAt("560,400,1"), SealAt("560,400,2"), SealAt("560,400,3") };
            pages[0].ESealDateData = new iTextSharp.text.pdf.security.PdfESealDateData { Text = "2026年12月14日", FontSize = 9 };

            // A saddle signature verifies as one result per page, and every result is named as a
            // saddle signature.
            byte[] signedPdf = signer.SignPdfDocumentSaddle(Pdf(3), null, Alice, pages);

            var results = signer.VerifyPdfDocument(signedPdf, null);
            Assert.Equal(3, results.Count);
            Assert.All(results, Passed);
            Assert.All(results, r => Assert.True(PdfSignature.IsMineSaddleSign(r.SignatureName)));
            // Pages are sorted before comparing, because the test does not rely on the order of
            // the results; zero-based indexes 0 to 2 mean pages 1 to 3.
            Assert.Equal(new[] { 0, 1, 2 }, results.Select(r => r.PageIndex).OrderBy(p => p));
            // each widget is as high as the seal plus the date text under it
            Assert.All(results, r => Assert.Equal(40 / 25.4f * 72 + pages[0].ESealDateData.TextOffset.Height, r.SignBlockPosition.Height, 2));
            Assert.NotNull(pages[0].OriginalHash);
            // The same placements used on a saved file path also give three results.
            Assert.Equal(3, signer.VerifyPdfDocument(signer.SignPdfDocumentSaddle(Save(Pdf(3)), null, Alice, pages), null, null).Count);
        }

        [Fact]
        public void TwoStepSigningCompletesWithTheKeysSignature()
        {
            // PreDo prepares the document and returns a base64 hash. The key signs that hash
            // outside, and PreComlete embeds the signature into the prepared document.
            var preSign = signer.SignPdfDocumentPreDo(Save(Pdf()), null, Alice, false, new List<PdfSignature.SignBaseData> { SealAt("10,10,1") });
            byte[] signature = new CrpytokiUsbkeySignature(Alice).Sign(Convert.FromBase64String(preSign.Hash));

            string done = signer.SignPdfDocumentPreComlete(Alice, signature, preSign);

            Passed(Assert.Single(signer.VerifyPdfDocument(done, null, null)));

            var other = signer.SignPdfDocumentPreDo(new MemoryStream(Pdf()), null, Alice, false, new List<PdfSignature.SignBaseData> { SealAt("10,10,1") });
            // A signature over other bytes is still embedded, but verification then returns "2".
            byte[] wrong = new CrpytokiUsbkeySignature(Alice).Sign(new byte[] { 1, 2, 3 });
            Assert.Equal("2", Assert.Single(signer.VerifyPdfDocument(signer.SignPdfDocumentPreComlete(Alice, wrong, other), null, null)).VerifyResult);
        }

        [Fact]
        public void RemovalIsRefusedWhenItMayNotHappen()
        {
            string byAlice = Save(signer.SignPdfDocument(Pdf(), null, Alice, SealAt("1,1,1")));
            string aliceName = signer.VerifyPdfDocument(byAlice, null, null)[0].SignatureName;
            string thenBob = Save(signer.SignPdfDocument(File.ReadAllBytes(byAlice), null, Bob, SealAt("300,1,1")));
            // Both keys below share Alice's holder name but differ in state: one has a device that
            // is not logged in, and the other expired yesterday.
            var loggedOut = NewKey("Alice");
            loggedOut.Device.Logined = false;
            var expired = NewKey("Alice", DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddDays(-1));
            var last = SealAt("1,1,1");
            last.IsThisLastSign = true;
            // IsThisLastSign locks the document, so removing Alice's earlier signature is refused
            // later.
            string locked = Save(signer.SignPdfDocument(File.ReadAllBytes(byAlice), null, Alice, last));

            // Each assertion triggers a different refusal: a missing file, a blank name, a device
            // not logged in, an expired certificate, a locked document, an unsigned document, an
            // unknown name, another person's signature, and a signature followed by a later one
            // whose signer the message names.
            Assert.Throws<FileNotFoundException>(() => signer.RemovePdfSignature(Path.Combine(Dir, "missing.pdf"), aliceName, Alice));
            Assert.Throws<ArgumentException>(() => signer.RemovePdfSignature(byAlice, " ", Alice));
            Assert.Contains("设备未登录", Assert.Throws<Exception>(() => signer.RemovePdfSignature(byAlice, aliceName, loggedOut)).Message);
            Assert.Contains("证书未生效或已过期", Assert.Throws<ArgumentException>(() => signer.RemovePdfSignature(byAlice, aliceName, expired)).Message);
            Assert.Contains("已被签名方锁定", Assert.Throws<InvalidOperationException>(() => signer.RemovePdfSignature(locked, aliceName, Alice)).Message);
            Assert.Contains("尚未被签名", Assert.Throws<Exception>(() => signer.RemovePdfSignature(Save(Pdf()), aliceName, Alice)).Message);
            Assert.Contains("不存在的签名[nobody]", Assert.Throws<InvalidOperationException>(() => signer.RemovePdfSignature(byAlice, "nobody", Alice)).Message);
            Assert.Contains("无法撤销其他人", Assert.Throws<InvalidOperationException>(() => signer.RemovePdfSignature(byAlice, aliceName, Bob)).Message);
            Assert.Contains("签署者:Bob", Assert.Throws<InvalidOperationException>(() => signer.RemovePdfSignature(thenBob, aliceName, Alice)).Message);
        }

        [Fact]
        public void RemovingSignaturesLeavesTheRest()
        {
            byte[] original = Pdf(2);
            string once = Save(signer.SignPdfDocument(original, null, Alice, SealAt("1,1,1")));
            string onlyName = signer.VerifyPdfDocument(once, null, null)[0].SignatureName;
            // Removing the only signature restores the unsigned PDF byte for byte.
            Assert.Equal(original, File.ReadAllBytes(signer.RemovePdfSignature(once, onlyName, Alice)));

            var saddle = new List<PdfSignature.SignBaseData> { SealAt("560,1,1"), SealAt("560,1,2") };
            string both = Save(signer.SignPdfDocumentSaddle(File.ReadAllBytes(once), null, Alice, saddle));
            // The saddle signature is picked out from Alice's earlier plain signature by its name.
            string saddleName = signer.VerifyPdfDocument(both, null, null).Select(r => r.SignatureName).First(PdfSignature.IsMineSaddleSign);

            // Removing the saddle name drops its widgets on both pages, leaving only the plain
            // signature, which still verifies.
            string removed = signer.RemovePdfSignature(both, saddleName, Alice);

            var left = Assert.Single(signer.VerifyPdfDocument(removed, null, null));
            Assert.Equal(onlyName, left.SignatureName);
            Passed(left);

            // RemovePdfSignatureTest removes Bob's later signature from a document signed by Alice
            // and then Bob. Distinct allows several results that share Alice's name.
            string lastRemoved = signer.RemovePdfSignatureTest(Save(signer.SignPdfDocument(File.ReadAllBytes(once), null, Bob, SealAt("300,1,1"))));
            Assert.Equal(new[] { onlyName }, signer.VerifyPdfDocument(lastRemoved, null, null).Select(r => r.SignatureName).Distinct());
        }

        [Fact]
        public void LastSignatureLocksAndEncrypts()
        {
            var last = SealAt("1,1,1");
            last.IsThisLastSign = true;
            byte[] sealedPdf = signer.SignPdfDocument(Pdf(), null, Alice, last);

            // On an unsigned document a last signature sets EncrypWhenLastSign and encrypts the
            // output. It still verifies and refuses any further signer.
            Assert.True(last.EncrypWhenLastSign);
            Assert.True(signer.IsDocumentEncrypted(sealedPdf));
            var result = Assert.Single(signer.VerifyPdfDocument(sealedPdf, null));
            Passed(result);
            Assert.True(result.IsDocumentEncrypted);
            Assert.Throws<InvalidOperationException>(() => signer.SignPdfDocument(sealedPdf, null, Bob, SealAt("1,1,1")));

            // on a signed document the last signature certifies without encrypting
            var lastOfTwo = SealAt("1,1,1");
            lastOfTwo.IsThisLastSign = true;
            byte[] certified = signer.SignPdfDocument(signer.SignPdfDocument(Pdf(), null, Alice, SealAt("1,1,1")), null, Bob, lastOfTwo);
            Assert.False(signer.IsDocumentEncrypted(certified));
            Assert.All(signer.VerifyPdfDocument(certified, null), Passed);
            // After the certifying last signature, even the earlier signer Alice is refused, and
            // the message says the document is locked.
            Assert.Contains("已被签名方锁定", Assert.Throws<InvalidOperationException>(() => signer.SignPdfDocument(certified, null, Alice, SealAt("1,1,1"))).Message);
        }
    }
}
