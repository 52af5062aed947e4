/*
 * A self-signed RSA certificate generated at the start plays the seal maker. ToAsn1ESeal runs
 * twice. Its output with true is what the maker's key signs. Its output with false, taken after
 * signedValue is set, is the full seal. FromAsn1ESeal reads those full bytes back, so the printed
 * fields come from the decoded seal and not from the object built here.
 */
using System;
using System.Collections.Generic;
using ESealASN1Lib;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

// Builds a V4 electronic seal with a picture and a maker certificate, encodes it, decodes it,
// and prints the dump and a few fields. With a holder's certificate (DER or PEM) and an output file,
// the seal lists that certificate and is written there in Base64, for PdfSignExample.
class Program
{
    static void Main(string[] args)
    {
        // A 2048-bit RSA pair from a fresh SecureRandom, so each run gives a different key,
        // certificate and signature.
        var keyGen = new RsaKeyPairGenerator();
        keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair key = keyGen.GenerateKeyPair();
        var certGen = new X509V3CertificateGenerator();
        certGen.SetSerialNumber(BigInteger.One);
        certGen.SetSubjectDN(new X509Name("CN=Example Seal Maker"));
        certGen.SetIssuerDN(new X509Name("CN=Example Seal Maker"));
        certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGen.SetNotAfter(DateTime.UtcNow.AddYears(2));
        certGen.SetPublicKey(key.Public);
        // The same key is both subject and issuer, so the certificate is self-signed. Its DER
        // bytes become the maker certificate in the seal and, without two arguments, the only
        // entry in certList.
        byte[] cert = certGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private)).GetEncoded();

        // args[0] is read only when args.Length > 1, so a single argument is ignored. The holder
        // certificate is re-encoded through GetEncoded, so PEM input ends up as DER. signAlgID is
        // the standard OID for SHA-256 with RSA, matching the signer created below.
        var seal = new SESealData
        {
            eSealInfo = new SES_SealInfo
            {
                header = new SES_Header { Vid = "EXAMPLE" },
                esID = "44010000000001",
                property = new SES_ESPropertyInfo
                {
                    type = "4", name = "示例合同专用章", certListType = 1,
                    certList = new List<object> { args.Length > 1 ? new X509CertificateParser().ReadCertificate(System.IO.File.ReadAllBytes(args[0])).GetEncoded() : cert },
                    createDate = DateTime.UtcNow, validStart = DateTime.UtcNow, validEnd = DateTime.UtcNow.AddYears(2)
                },
                picture = new SES_ESPictrueInfo { type = "png", data = new byte[] { 0x89, 0x50, 0x4E, 0x47 }, width = 42, height = 42 }
            },
            cert = cert,
            signAlgID = "1.2.840.113549.1.1.11"
        };
        ISigner signer = SignerUtilities.GetSigner("SHA256WITHRSA");
        signer.Init(true, key.Private);
        // Everything set on seal before this call is covered by the signature; a field changed
        // afterwards would not be.
        byte[] toSign = Asn1Converter.ToAsn1ESeal(seal, true);
        signer.BlockUpdate(toSign, 0, toSign.Length);
        seal.signedValue = signer.GenerateSignature();

        // Encoding again now includes signedValue, so these bytes differ from toSign.
        byte[] encoded = Asn1Converter.ToAsn1ESeal(seal, false);
        SESealData read = Asn1Converter.FromAsn1ESeal(encoded);

        Console.WriteLine(Asn1Converter.Asn1DataDump(encoded));
        Console.WriteLine("bytes:    " + encoded.Length);
        // The second argument is true here, as it is when building the bytes to sign.
        Console.WriteLine("version:  " + Asn1Converter.GetDataVersion(encoded, true));
        Console.WriteLine("esID:     " + read.eSealInfo.esID);
        Console.WriteLine("name:     " + read.eSealInfo.property.name);
        Console.WriteLine("type:     " + read.eSealInfo.property.GetTypeName());
        Console.WriteLine("valid to: " + read.eSealInfo.property.validEnd.ToString("yyyy-MM-dd"));
        Console.WriteLine("picture:  " + read.eSealInfo.picture.type + " " + read.eSealInfo.picture.width + "x" + read.eSealInfo.picture.height);
        // The Base64 file is written only when both arguments are present, matching the condition
        // that put the holder certificate into certList.
        if (args.Length > 1)
        {
            System.IO.File.WriteAllText(args[1], Convert.ToBase64String(encoded));
            Console.WriteLine("seal for the holder written to " + args[1]);
        }
    }
}
