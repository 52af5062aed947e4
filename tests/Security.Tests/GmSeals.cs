/*
 * Builds sample GM electronic seals in two layouts and signs them with one RSA key that each
 * instance makes, and offers Sign and Verify over that key. The constructor issues a self-signed
 * certificate for the key, and its encoding is embedded in every seal so a reader can find the
 * signer. V4 and V0031 fill fixed sample fields around the caller's holder certificate and
 * validity window. Each then converts the seal to ASN.1 with the converter's second argument set
 * to true, and signs those bytes. The signature is assigned only after that conversion, so the
 * signed bytes were produced while no signature value was present.
 */
using System;
using System.Collections.Generic;
using ESealASN1Lib;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Security.Tests
{
    /// <summary>GM electronic seals (GB/T 38540 V4 and GM/T 0031) made and signed by a seal maker's key.</summary>
    internal class GmSeals
    {
        /// <summary>
        /// Generated when the object is built, so each GmSeals instance has its own key. A seal
        /// from one instance does not verify against another instance's certificate.
        /// </summary>
        public readonly AsymmetricCipherKeyPair MakerKey = TestKeys.NewRsaKey();
        public readonly X509Certificate MakerCert;
        /// <summary>
        /// Written into the seal's algorithm field, so it has to name the same algorithm Sign uses
        /// (SHA256WITHRSA); a reader of the seal goes by this field.
        /// </summary>
        public const string Sha256WithRsa = "1.2.840.113549.1.1.11";

        public GmSeals() { MakerCert = TestKeys.NewCertificate(MakerKey, "Seal Maker"); }

        /// <summary>
        /// Signs the whole buffer in one pass with the private key; Verify is its counterpart and
        /// expects exactly the same bytes.
        /// </summary>
        public byte[] Sign(byte[] data)
        {
            var signer = SignerUtilities.GetSigner("SHA256WITHRSA");
            signer.Init(true, MakerKey.Private);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public bool Verify(byte[] data, byte[] signature)
        {
            var signer = SignerUtilities.GetSigner("SHA256WITHRSA");
            // Takes the public key from MakerCert rather than from MakerKey, so a signature checks
            // out only while the certificate was built from this same key pair.
            signer.Init(false, MakerCert.GetPublicKey());
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        public SESealData V4(byte[] holderCert, DateTime validStart, DateTime validEnd)
        {
            var seal = new SESealData
            {
                eSealInfo = new SES_SealInfo
                {
                    header = new SES_Header { Vid = "TEST" },
                    esID = "44010000000001",
                    property = new SES_ESPropertyInfo
                    {
                        type = "1", name = "测试合同专用章", certListType = 1, certList = new List<object> { holderCert },
                        createDate = validStart, validStart = validStart, validEnd = validEnd
                    },
                    picture = new SES_ESPictrueInfo { type = "png", data = new byte[] { 0x89, 0x50, 0x4E, 0x47 }, width = 40, height = 40 }
                },
                cert = MakerCert.GetEncoded(),
                signAlgID = Sha256WithRsa
            };
            // signedValue is still unset when the seal is converted, so the signed bytes hold no
            // signature value; the signature is stored afterwards.
            seal.signedValue = Sign(Asn1Converter.ToAsn1ESeal(seal, true));
            return seal;
        }

        /// <summary>
        /// headerVersion lets a test vary the header's version number and defaults to 3.
        /// </summary>
        public SESealData0031 V0031(byte[] holderCert, DateTime validStart, DateTime validEnd, int headerVersion = 3)
        {
            var seal = new SESealData0031
            {
                eSealInfo = new SES_SealInfo0031
                {
                    header = new SES_Header { Vid = "OLD", version = headerVersion },
                    esID = "0031-1",
                    property = new SES_ESPropertyInfo0031
                    {
                        type = 4, name = "旧章", certList = new List<byte[]> { holderCert },
                        createDate = validStart, validStart = validStart, validEnd = validEnd
                    },
                    picture = new SES_ESPictrueInfo { type = "gif", data = new byte[] { 7 }, width = 30, height = 30 }
                },
                signInfo = new SES_SignInfo0031 { cert = MakerCert.GetEncoded(), signAlgorithm = Sha256WithRsa }
            };
            // Same order as V4: encode while signData is unset, then store the signature inside
            // signInfo.
            seal.signInfo.signData = Sign(Asn1Converter.ToAsn1ESeal0031(seal, true));
            return seal;
        }
    }
}
