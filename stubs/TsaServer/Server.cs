// Stand-in for a time-stamp server (none can be reached here): a small working RFC 3161 server on
// 127.0.0.1. It makes its own TSA key and certificate (extended key usage timeStamping) when it
// starts, answers POSTed time-stamp requests with BouncyCastle's TimeStampResponseGenerator, and
// puts its certificate in each token.
using System;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace TsaServer
{
    public class Server
    {
        readonly HttpListener listener = new HttpListener();
        readonly TimeStampResponseGenerator responder;
        long serial;

        public Server(int port, string name = "Local TSA")
        {
            var keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair key = keyGen.GenerateKeyPair();
            var certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            certGen.SetSubjectDN(new X509Name("CN=" + name));
            certGen.SetIssuerDN(new X509Name("CN=" + name));
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(5));
            certGen.SetPublicKey(key.Public);
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            Certificate = certGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));

            var tokens = new TimeStampTokenGenerator(key.Private, Certificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
            tokens.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { Certificate })));
            tokens.SetTsa(new GeneralName(new X509Name("CN=" + name)));
            responder = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public X509Certificate Certificate { get; }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        /// <summary>
        /// Any path and any HTTP method has its body read as a time-stamp query, and the content
        /// type is not checked, whereas RFC 3161's HTTP transport expects a POST of
        /// application/timestamp-query.
        /// </summary>
        void Handle(HttpListenerContext context)
        {
            byte[] reply;
            try
            {
                using (var ms = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(ms);
                    var request = new TimeStampRequest(ms.ToArray());
                    reply = responder.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
                }
                context.Response.ContentType = "application/timestamp-reply";
            }
            catch (Exception ex)
            {
                // A body that does not parse as a request gets HTTP 400 with the exception text as
                // its body, not an RFC 3161 TimeStampResp with a rejection status.
                context.Response.StatusCode = 400;
                reply = System.Text.Encoding.UTF8.GetBytes(ex.Message);
            }
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8095;
            new Server(port).Start();
            Console.WriteLine("time-stamp server on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
