/*
 * A CertificateBase opened from the PKCS#12 file and PIN signs either the given PDF or a built-in
 * one-page PDF. The seal image is a 120-pixel red ring drawn with GDI+. PdfSignature signs, then
 * verifies the signed bytes twice, before and after one byte is altered. Print turns each result
 * code into words.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using iTextSharp.sm2;
using UsbkeyFac.Base;

// Opens a software key, signs a small PDF with a seal image at a position, verifies it, then
// tampers one byte and verifies again. The key's issuer must be in TrustCerts beside the program.
// With a GM seal file (Base64, from Asn1Example) the signature is a GM electronic signature.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("PdfSignExample <key.p12> <pin> [document.pdf|-] [gm-seal.b64]");
            return;
        }
        var key = new CertificateBase(args[0], args[1]);
        // "-" as the third argument selects the built-in PDF, so a seal file can still be passed
        // as the fourth.
        byte[] pdf = args.Length > 2 && args[2] != "-" ? File.ReadAllBytes(args[2]) : Encoding.ASCII.GetBytes(
            "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n" +
            "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");
        byte[] seal;
        using (var bmp = new Bitmap(120, 120))
        using (var g = Graphics.FromImage(bmp))
        using (var ms = new MemoryStream())
        {
            // A transparent background leaves only the ring opaque in the PNG.
            g.Clear(Color.Transparent);
            g.DrawEllipse(new Pen(Color.Red, 6), 6, 6, 108, 108);
            bmp.Save(ms, ImageFormat.Png);
            seal = ms.ToArray();
        }

        var signer = new PdfSignature();
        var info = new PdfSignature.SignBaseData
        {
            UsbkeyType = "SOFT", Reason = "示例审批通过", Location = "示例", SignTime = DateTime.Now, Seal = seal,
            SealSpecificationWidth = 40, SealSpecificationHeight = 40, SealPositions = new List<string> { "300,200,1" },
            ESealData = args.Length > 3 ? File.ReadAllText(args[3]).Trim() : null
        };
        byte[] signed = signer.SignPdfDocument(pdf, null, key, info);
        Console.WriteLine("signed by " + key.Company + ", " + signed.Length + " bytes");
        Print(signer.VerifyPdfDocument(signed, null));

        // XOR with 0x20 flips one bit of the byte at half the unsigned PDF's length. The second
        // verification runs on these altered bytes.
        signed[pdf.Length / 2] ^= 0x20;
        Console.WriteLine("after changing one byte:");
        Print(signer.VerifyPdfDocument(signed, null));
    }

    static void Print(List<PdfSignature.VerifyBaseData> results)
    {
        foreach (var r in results)
        {
            // VerifyResult "1" prints as passed, "2" as failed, and any other value as not
            // checked. PageIndex is zero-based, hence the +1.
            Console.WriteLine("  {0}: result {1} ({2}), page {3} at {4}, signed {5:yyyy-MM-dd HH:mm:ss}, reason: {6}",
                r.SignatureName, r.VerifyResult, r.VerifyResult == "1" ? "passed" : r.VerifyResult == "2" ? "failed" : "not checked",
                r.PageIndex + 1, r.SignBlockPosition, r.SignTime, r.Reason);
        }
    }
}
