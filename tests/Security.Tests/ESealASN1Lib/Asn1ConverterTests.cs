/*
 * Round-trips electronic seals and signatures through Asn1Converter's DER encoding, both in the V4
 * form and in the older 0031 form, which reading upgrades to V4. GmSeals supplies the test data
 * and signs and verifies bytes with its maker certificate. Each signature is computed over the
 * to-be-signed encoding first and stored afterwards. Reading is checked to keep those exact bytes,
 * so verifying them again shows the encoding left them unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ESealASN1Lib;
using Org.BouncyCastle.X509;
using Security.Tests;
using Xunit;

namespace Security.Tests.ESealASN1Lib
{
    public class Asn1ConverterTests
    {
        /// <summary>
        /// One shared instance, so seals, signatures and verification all use the same certificate
        /// and key.
        /// </summary>
        static readonly GmSeals Maker = new GmSeals();
        static readonly X509Certificate MakerCert = Maker.MakerCert;
        /// <summary>
        /// A fixed UTC time, used as both creation and signing time so that read-back values can be
        /// compared exactly.
        /// </summary>
        static readonly DateTime Created = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        static byte[] Sign(byte[] data) => Maker.Sign(data);

        static bool Verify(byte[] data, byte[] signature) => Maker.Verify(data, signature);

        /// <summary>
        /// The seal's validity runs from Created to three years later.
        /// </summary>
        static SESealData NewSeal() => Maker.V4(MakerCert.GetEncoded(), Created, Created.AddYears(3));

        static SESSignatureData NewSignature(SESealData seal, string propertyInfo)
        {
            var data = new SESSignatureData
            {
                toSign = new TBS_Sign { eseal = seal, timeInfo = Created, dataHash = new byte[] { 1, 2, 3 }, propertyInfo = propertyInfo },
                cert = MakerCert.GetEncoded(),
                signatureAlgID = GmSeals.Sha256WithRsa
            };
            // The signature covers the to-be-signed encoding of the filled fields, so it is set
            // last. Changing any field afterwards would make verification fail.
            data.signature = Sign(Asn1Converter.ToAsn1ESSignature(data, true));
            return data;
        }

        [Fact]
        public void V4SealRoundTripKeepsFieldsAndSignedBytes()
        {
            var encoded = Asn1Converter.ToAsn1ESeal(NewSeal(), false);

            var read = Asn1Converter.FromAsn1ESeal(encoded);

            Assert.Equal(4, Asn1Converter.GetDataVersion(encoded, true));
            Assert.Equal("ES", read.eSealInfo.header.ID);
            Assert.Equal("TEST", read.eSealInfo.header.Vid);
            Assert.Equal("测试合同专用章", read.eSealInfo.property.name);
            Assert.Equal("电子法定名称章", read.eSealInfo.property.GetTypeName());
            // The time comes back as local time, so it is converted before comparing.
            Assert.Equal(Created.AddYears(3), read.eSealInfo.property.validEnd.ToUniversalTime());
            Assert.Equal(MakerCert.GetEncoded(), (byte[])read.eSealInfo.property.certList.Single());
            Assert.Equal(40, read.eSealInfo.picture.height);
            // eSealInfoData holds the signed bytes as read, so verifying them against signedValue
            // shows the encoding kept them unchanged.
            Assert.True(Verify(read.eSealInfoData, read.signedValue));
        }

        [Fact]
        public void V4SignatureRoundTripInBothFormsAndDecodesPropertyInfo()
        {
            var info = new TBS_PropertyInfo
            {
                documentId = "DOC-1", documentCreateTime = Created, documentParagraph = "全文",
                documentLength = "123", documentDescription = "合同", documentProtectedRange = "all"
            };
            // propertyInfo carries the DER of a TBS_PropertyInfo as an uppercase hex string with
            // the dashes removed.
            var hex = BitConverter.ToString(Asn1Converter.ToSequenceData(info)).Replace("-", "");
            var data = NewSignature(NewSeal(), hex);
            var encoded = Asn1Converter.ToAsn1ESSignature(data, false);
            // The Ex form takes the already encoded to-be-signed bytes, and encoding it must give
            // the same bytes as encoding the object.
            var ex = new SESSignatureDataEx
            {
                toSign = Asn1Converter.ToAsn1ESSignature(data, true), cert = data.cert,
                signatureAlgID = data.signatureAlgID, signature = data.signature
            };

            var read = Asn1Converter.FromAsn1ESSignature(encoded);

            Assert.Equal(encoded, Asn1Converter.ToAsn1ESSignature(ex));
            Assert.Equal(4, Asn1Converter.GetDataVersion(encoded));
            Assert.True(Verify(read.toSignData, read.signature));
            Assert.True(Verify(read.toSign.eseal.eSealInfoData, read.toSign.eseal.signedValue));
            Assert.Equal(new byte[] { 1, 2, 3 }, read.toSign.dataHash);
            // On reading, the hex is decoded into JSON text, with the creation time written as
            // local time.
            Assert.Contains("\"documentId\":\"DOC-1\"", read.toSign.propertyInfo);
            Assert.Contains(Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), read.toSign.propertyInfo);
            // the non-standard to-be-signed form carries the certificate and the algorithm too
            Assert.Equal(read.toSignDataZWFW, Asn1Converter.ToAsn1ESSignature(data, true, false));
        }

        /// <summary>
        /// headerVersion sets the version written into the 0031 seal header.
        /// </summary>
        static SESealData0031 NewSeal0031(int headerVersion) => Maker.V0031(MakerCert.GetEncoded(), Created, Created.AddYears(1), headerVersion);

        static byte[] NewSignature0031(byte[] timeInfo)
        {
            var data = new SESSignatureData0031
            {
                toSign = new TBS_Sign0031
                {
                    eseal = NewSeal0031(3), timeInfo = timeInfo, dataHash = new byte[] { 9 }, propertyInfo = "plain",
                    cert = MakerCert.GetEncoded(), signatureAlgorithm = GmSeals.Sha256WithRsa
                }
            };
            // The signature is computed over the to-be-signed encoding before the full encoding is
            // produced.
            data.signature = Sign(Asn1Converter.ToAsn1ESSignature0031(data, true));
            return Asn1Converter.ToAsn1ESSignature0031(data, false);
        }

        [Fact]
        public void Seal0031IsReadAndUpgradedToV4()
        {
            var encoded = Asn1Converter.ToAsn1ESeal0031(NewSeal0031(3), false);

            var seal = Asn1Converter.FromAsn1ESeal(encoded);

            // GetDataVersion reports 3 for this 0031 seal.
            Assert.Equal(3, Asn1Converter.GetDataVersion(encoded, true));
            // After the upgrade the seal has type "04" and certListType 1.
            Assert.Equal("04", seal.eSealInfo.property.type);
            Assert.Equal(1, seal.eSealInfo.property.certListType);
            Assert.Equal(Created.AddYears(1), seal.eSealInfo.property.validEnd.ToUniversalTime());
            Assert.True(Verify(seal.eSealInfoData, seal.signedValue));
            // a 0031 seal whose header says 4 is told apart from a real V4 seal
            Assert.Equal(4444, Asn1Converter.GetDataVersion(Asn1Converter.ToAsn1ESeal0031(NewSeal0031(4), false), true));
        }

        [Fact]
        public void Signature0031IsUpgradedWithEachTimeInfoForm()
        {
            // The ten-digit UTCTime has no seconds, so the read time is Created minus its 9
            // seconds; the twelve-digit form on the next line gives Created exactly.
            var utc = Asn1Converter.FromAsn1ESSignature(NewSignature0031(Encoding.ASCII.GetBytes("2405060708Z")));
            Assert.Equal(Created.AddSeconds(-9), utc.toSign.timeInfo.ToUniversalTime());
            Assert.Equal(Created, Asn1Converter.FromAsn1ESSignature(NewSignature0031(Encoding.ASCII.GetBytes("240506070809Z"))).toSign.timeInfo.ToUniversalTime());
            Assert.Null(utc.timeStamp);
            Assert.True(Verify(utc.toSignData, utc.signature));
            Assert.True(Verify(utc.toSign.eseal.eSealInfoData, utc.toSign.eseal.signedValue));

            // Time info given as plain text is read as local time.
            var text = Asn1Converter.FromAsn1ESSignature(NewSignature0031(Encoding.ASCII.GetBytes("2024-05-06 07:08:09")));
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9).ToUniversalTime(), text.toSign.timeInfo);

            // A timestamp token used as time info is kept in timeStamp, and the signing time taken
            // from it lies within five minutes of now.
            var token = TestKeys.NewTimeStampToken(new byte[32]).GetEncoded();
            var stamped = Asn1Converter.FromAsn1ESSignature(NewSignature0031(token));
            Assert.Equal(token, stamped.timeStamp);
            Assert.True(Math.Abs((DateTime.UtcNow - stamped.toSign.timeInfo.ToUniversalTime()).TotalMinutes) < 5);

            // Time info that cannot be read throws, with the raw text in the message.
            var bad = Assert.Throws<Exception>(() => Asn1Converter.FromAsn1ESSignature(NewSignature0031(Encoding.ASCII.GetBytes("not a time"))));
            Assert.Contains("not a time", bad.Message);
        }

        [Fact]
        public void GetDataVersionRefusesGarbage()
        {
            // A valid DER octet string that is not a seal is refused with the seal message, and
            // plain ASCII is refused too.
            var ex = Assert.Throws<Exception>(() => Asn1Converter.GetDataVersion(new byte[] { 0x04, 0x01, 0x00 }, true));
            Assert.StartsWith("电子印章", ex.Message);
            Assert.Throws<Exception>(() => Asn1Converter.GetDataVersion(Encoding.ASCII.GetBytes("garbage")));
        }
    }
}
