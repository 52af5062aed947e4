/*
 * Makes throw-away RSA keys, X.509 certificates and RFC 3161 time-stamp tokens with BouncyCastle
 * for the other tests. NewCertificate makes a self-signed certificate unless an issuer key is
 * passed. NewTimeStampToken builds a new authority key and certificate on every call, so tokens
 * from two calls carry different signing certificates.
 */
using System;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

// Under Mono a parallel run now and then failed to load a method ("Method has zero rva"), so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>Keys and certificates made for the tests.</summary>
    internal static class TestKeys
    {
        public static AsymmetricCipherKeyPair NewRsaKey()
        {
            var gen = new RsaKeyPairGenerator();
            // Uses a 1024-bit modulus, and each call draws from a new SecureRandom.
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return gen.GenerateKeyPair();
        }

        public static X509Certificate NewCertificate(AsymmetricCipherKeyPair subjectKey, string subject,
            AsymmetricCipherKeyPair issuerKey = null, string issuer = null, DateTime? notBefore = null, DateTime? notAfter = null)
        {
            var gen = new X509V3CertificateGenerator();
            // The serial is the current tick count, so two certificates share a serial only if
            // both are made within the same tick.
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            gen.SetSubjectDN(new X509Name("CN=" + subject));
            // With no issuer name the issuer equals the subject. Pass issuerKey together with
            // issuer so that the signing key and the issuer name belong together.
            gen.SetIssuerDN(new X509Name("CN=" + (issuer ?? subject)));
            // By default the certificate is valid from a day before now until a year after, in
            // UTC.
            gen.SetNotBefore(notBefore ?? DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(notAfter ?? DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(subjectKey.Public);
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", (issuerKey ?? subjectKey).Private));
        }

        /// <summary>An RFC 3161 token over a SHA-256 digest, from a throw-away time-stamp authority.</summary>
        public static TimeStampToken NewTimeStampToken(byte[] digest)
        {
            var key = NewRsaKey();
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.One);
            gen.SetSubjectDN(new X509Name("CN=Test TSA"));
            gen.SetIssuerDN(new X509Name("CN=Test TSA"));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(key.Public);
            // Marked critical with time-stamping as its only purpose, which BouncyCastle's token
            // generator checks on its certificate.
            gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));
            // The last argument is the policy identifier written into each token.
            var tokenGen = new TimeStampTokenGenerator(key.Private, cert, TspAlgorithms.Sha256, "1.2.3.4");
            var request = new TimeStampRequestGenerator().Generate(TspAlgorithms.Sha256, digest);
            // The token gets serial 1 and the current UTC time. digest has to be a 32-byte SHA-256
            // hash, since the request names SHA-256.
            return tokenGen.Generate(request, BigInteger.One, DateTime.UtcNow);
        }
    }
}
