/*
 * Checks PDF signing with GM electronic seals in the V4 and 0031 formats, and signing with time
 * stamps. Each test instance starts a loopback TSA server on a free port in its constructor and
 * stops it in Dispose. Seals are built by GmSeals for the static Holder key, ASN.1 encoded, and
 * put as base64 into SignBaseData by GmSeal. SignAndVerify signs a fresh PDF and verifies it in
 * one step, expecting exactly one result.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ESealASN1Lib;
using iTextSharp.sm2;
using iTextSharp.text.pdf.security;
using Xunit;
using static Security.Tests.iTextSharpsm2.SigningKeys;

namespace Security.Tests.iTextSharpsm2
{
    public class GmAndTimeStampTests : IDisposable
    {
        static readonly UsbkeyFac.Base.CertificateBase Holder = NewKey("Seal Holder");
        static readonly GmSeals Maker = new GmSeals();
        readonly PdfSignature signer = new PdfSignature();
        readonly TsaServer.Server tsa;
        readonly int port;

        public GmAndTimeStampTests()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped so the TSA
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            tsa = new TsaServer.Server(port, "Test TSA");
            tsa.Start();
        }

        public void Dispose() => tsa.Stop();

        static PdfSignature.SignBaseData GmSeal(byte[] seal)
        {
            var info = SealAt("100,100,1");
            info.ESealData = Convert.ToBase64String(seal);
            return info;
        }

        /// <summary>
        /// By default the seal is issued for Holder and is valid from one day ago to 365 days
        /// ahead. Tests override these values to build an expired seal or a seal that lists another
        /// certificate.
        /// </summary>
        static byte[] V4(byte[] holderCert = null, int validFromDays = -1, int validToDays = 365) =>
            Asn1Converter.ToAsn1ESeal(Maker.V4(holderCert ?? Holder.RawData, DateTime.UtcNow.AddDays(validFromDays), DateTime.UtcNow.AddDays(validToDays)), false);

        PdfSignature.VerifyBaseData SignAndVerify(PdfSignature.SignBaseData info) =>
            Assert.Single(signer.VerifyPdfDocument(signer.SignPdfDocument(Pdf(), null, Holder, info), null));

        [Fact]
        public void V4SealSignsWithAnElectronicSignature()
        {
            byte[] seal = V4();
            // The format check reports the seal version through its out parameter: 4 here, and 3
            // for the 0031 seal below.
            Assert.True(PdfSignature.IsGMESealFormat(Convert.ToBase64String(seal), out int ver));
            Assert.Equal(4, ver);
            byte[] signedPdf = signer.SignPdfDocument(Pdf(), null, Holder, GmSeal(seal));

            var result = Assert.Single(signer.VerifyPdfDocument(signedPdf, null));

            Assert.True(result.VerifyResult == "1", result.Reason);
            Assert.StartsWith("RALDATIASOFT_V4", result.SignatureName);
            // Reading the signed PDF back through AcroFields exposes the GM signature data. That
            // data decodes to the holder's certificate and the seal's property name.
            var contents = new iTextSharp.text.pdf.PdfReader(signedPdf).AcroFields.VerifySignature(result.SignatureName, true);
            Assert.True(contents.IsGMSignature);
            var gm = PdfSignature.GetGMSignature(contents.GMSignatureData);
            Assert.Equal(Holder.RawData, gm.cert);
            Assert.Equal("测试合同专用章", gm.toSign.eseal.eSealInfo.property.name);
            // Malformed bytes give null and false from the helpers rather than an exception.
            Assert.Null(PdfSignature.GetGMSignature(new byte[] { 1, 2, 3 }));
            Assert.False(PdfSignature.IsGMESealFormat(Convert.ToBase64String(new byte[] { 1, 2, 3 }), out ver));
        }

        [Fact]
        public void Gm0031SealSignsWithAnElectronicSignature()
        {
            byte[] seal = Asn1Converter.ToAsn1ESeal0031(Maker.V0031(Holder.RawData, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30)), false);
            Assert.True(PdfSignature.IsGMESealFormat(Convert.ToBase64String(seal), out int ver));
            Assert.Equal(3, ver);

            var result = SignAndVerify(GmSeal(seal));

            Assert.True(result.VerifyResult == "1", result.Reason);
        }

        [Fact]
        public void SealProblemsFailVerification()
        {
            // The window from -30 to -1 days ended before signing, so the reason names the seal's
            // validity period.
            var late = SignAndVerify(GmSeal(V4(validFromDays: -30, validToDays: -1)));
            Assert.Contains("签章时电子印章不在有效期内", late.Reason);

            // The seal is issued for another key's certificate, so Holder's signing certificate is
            // not in the seal's certificate list.
            var notListed = SignAndVerify(GmSeal(V4(holderCert: NewKey("Someone Else").RawData)));
            Assert.Contains("签章人证书不在电子印章的证书列表中", notListed.Reason);

            var forged = Maker.V4(Holder.RawData, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1));
            // Flipping one bit in the seal's signedValue breaks the maker's signature over the
            // seal, while the PDF signature itself is still made normally.
            forged.signedValue[10] ^= 1;
            var tampered = SignAndVerify(GmSeal(Asn1Converter.ToAsn1ESeal(forged, false)));
            Assert.Contains("制章签名未通过验证", tampered.Reason);
        }

        [Fact]
        public void TimeStampedSignatureCarriesTheTokenAndItIsChecked()
        {
            // With a URL, user and password, signing asks the local TSA for a token. The result
            // then reports the TSA name as both issuer and user, and the TSA's own certificate.
            signer.SetTimeStampServer("http://127.0.0.1:" + port + "/", "user", "pass");
            var stamped = SignAndVerify(SealAt("1,1,1"));
            Assert.True(stamped.VerifyResult == "1", stamped.Reason);
            Assert.Equal("Test TSA", stamped.TimestampIssuer);
            Assert.Equal("Test TSA", stamped.TimestampUser);
            Assert.Equal(tsa.Certificate.GetEncoded(), stamped.TimestampCertificate);
            // The stamped time must fall between five minutes before and one minute after now.
            Assert.InRange(stamped.SignTimeTimestamp.Value, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));

            var gmStamped = SignAndVerify(GmSeal(V4()));
            Assert.True(gmStamped.VerifyResult == "1", gmStamped.Reason);
            Assert.NotNull(gmStamped.SignTimeTimestamp);

            // The environment variable points at the local server before the "BJCA" server is
            // chosen by name. The test expects a time stamp certificate in the result.
            Environment.SetEnvironmentVariable("USBKEYFAC_TSA_URL", "http://127.0.0.1:" + port + "/");
            signer.SetTimeStampServer("BJCA");
            Assert.NotNull(SignAndVerify(SealAt("1,1,1")).TimestampCertificate);

            // An empty URL switches time stamping off, so the result carries no time stamp time.
            signer.SetTimeStampServer("", null, null);
            Assert.Null(SignAndVerify(SealAt("1,1,1")).SignTimeTimestamp);
        }

        /// <summary>A time-stamp client that has the token made over another imprint.</summary>
        class OtherImprintClient : TSAClientBouncyCastle
        {
            public OtherImprintClient(string url) : base(url) { }
            /// <summary>
            /// The token is requested over a new zero-filled array of the imprint's length, so it
            /// cannot match the real signature.
            /// </summary>
            public override byte[] GetTimeStampToken(byte[] imprint) => base.GetTimeStampToken(new byte[imprint.Length]);
        }

        [Fact]
        public void TokenOfAnotherSignatureOrNoTsaFails()
        {
            // tsaClient is private, so reflection swaps in the mismatching client. The field name
            // here must match PdfSignature's field.
            typeof(PdfSignature).GetField("tsaClient", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(signer, new OtherImprintClient("http://127.0.0.1:" + port + "/"));
            Assert.Contains("时间戳验证未通过", SignAndVerify(SealAt("1,1,1")).Reason);

            // With the server stopped, the token request fails and signing throws a WebException
            // instead of returning a document.
            tsa.Stop();
            signer.SetTimeStampServer("http://127.0.0.1:" + port + "/", null, null);
            Assert.ThrowsAny<WebException>(() => signer.SignPdfDocument(Pdf(), null, Holder, SealAt("1,1,1")));
        }
    }
}
