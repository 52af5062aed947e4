// Stand-in for iTextSharp 5 (iTextSharp.text.pdf, writing side). PdfStamper in normal mode writes the
// original bytes plus one Full revision with the resulting state; in append mode it adds one revision
// to the bytes it read. CreateSignature adds the revision that MakeSignature signs (append), or
// rewrites the document first (append false: rebuilt file, encrypting last signature).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using iTextSharp.text.pdf.security;
using Newtonsoft.Json;

namespace iTextSharp.text.pdf
{
    public class PdfStream
    {
        public const int DEFAULT_COMPRESSION = -1;
    }

    public class PdfWriter
    {
        public const int ALLOW_PRINTING = 4 | 2048;
        public const int ALLOW_MODIFY_ANNOTATIONS = 32;
        public const int ENCRYPTION_AES_128 = 2;
        internal string OwnerPasswordHash, UserPasswordHash;
        internal int Permissions;

        public int CompressionLevel { get; set; }
        public PdfIndirectReference PdfIndirectReference { get; } = new PdfIndirectReference();

        public void SetEncryption(bool strength128Bits, string userPassword, string ownerPassword, int permissions)
        {
            // SetEncryption keeps only password hashes and the permissions here and ignores
            // strength128Bits. iTextSharp instead sets up RC4 encryption, 40- or 128-bit, for the
            // output.
            OwnerPasswordHash = DocumentState.Hash(ownerPassword);
            UserPasswordHash = string.IsNullOrEmpty(userPassword) ? null : DocumentState.Hash(userPassword);
            Permissions = permissions;
        }

        /// <summary>Only the passwords and permissions are kept; no content is enciphered.</summary>
        public void SetEncryption(byte[] userPassword, byte[] ownerPassword, int permissions, int encryptionType) =>
            SetEncryption(true, userPassword == null ? null : Encoding.UTF8.GetString(userPassword), Encoding.UTF8.GetString(ownerPassword ?? new byte[0]), permissions);
    }

    public class PdfContentByte
    {
        readonly PdfStamper stamper;
        readonly int page;
        readonly bool under;
        internal PdfContentByte(PdfStamper stamper, int page, bool under) { this.stamper = stamper; this.page = page; this.under = under; }

        public void AddImage(Image image)
        {
            // iTextSharp draws the image into the page's content stream. This stub draws nothing:
            // it only adds a record of the page, position, scaled size, layer and a SHA-256 hex of
            // RawData to the stamper's Images list.
            using (var sha = SHA256.Create())
            {
                stamper.Images.Add(new ImageRecord
                {
                    Page = page, X = image.AbsoluteX, Y = image.AbsoluteY, Width = image.ScaledWidth, Height = image.ScaledHeight, UnderText = under,
                    Sha256 = BitConverter.ToString(sha.ComputeHash(image.RawData)).Replace("-", "")
                });
            }
        }
    }

    public class PdfAnnotation : PdfDictionary
    {
        public const int FLAGS_INVISIBLE = 1;
        public const int FLAGS_HIDDEN = 2;
        public const int FLAGS_PRINT = 4;
        public const int FLAGS_NOVIEW = 32;
        public const int FLAGS_LOCKED = 128;
        public static readonly PdfName APPEARANCE_NORMAL = new PdfName("N");
    }

    /// <summary>Only PdfSignature's uncalled AddSignatureAppearance uses this: it keeps what is set.</summary>
    public class PdfFormField : PdfAnnotation
    {
        public static PdfFormField CreateSignature(PdfWriter writer) => new PdfFormField();
        public string FieldName { get; set; }
        public int Flags { get; set; }
        public int Page { get; set; }
        /// <summary>
        /// SetWidget and SetAppearance do nothing here. In iTextSharp they write the widget
        /// rectangle and appearance into the annotation dictionary.
        /// </summary>
        public void SetWidget(Rectangle rect, PdfName highlight) { }
        public void SetAppearance(PdfName state, PdfAppearance appearance) { }
    }

    /// <summary>Only PdfSignature's uncalled AddSignatureAppearance uses this.</summary>
    public class PdfAppearance : PdfContentByte
    {
        PdfAppearance() : base(null, 0, false) { }
        public static PdfAppearance CreateAppearance(PdfWriter writer, float width, float height) => new PdfAppearance();
        /// <summary>
        /// Empty here, whereas iTextSharp draws the image with the given transformation matrix.
        /// </summary>
        public void AddImage(Image image, float a, float b, float c, float d, float e, float f) { }
    }

    public class PdfStamper : IDisposable
    {
        readonly Stream os;
        readonly bool append;
        readonly bool signing;
        bool closed;
        internal readonly List<ImageRecord> Images = new List<ImageRecord>();
        internal readonly List<string> Removed = new List<string>();

        public PdfStamper(PdfReader reader, Stream os) : this(reader, os, '\0', false) { }

        /// <summary>
        /// pdfVersion is ignored here; iTextSharp uses a non-zero value to set the output's PDF
        /// version.
        /// </summary>
        public PdfStamper(PdfReader reader, Stream os, char pdfVersion, bool append)
        {
            Reader = reader;
            this.os = os;
            this.append = append;
        }

        PdfStamper(PdfReader reader, Stream os, bool append, bool signing) : this(reader, os, '\0', append)
        {
            this.signing = signing;
            SignatureAppearance = new PdfSignatureAppearance(this);
        }

        /// <summary>
        /// pdfVersion and tempFile are ignored here; iTextSharp writes through the temporary file
        /// when tempFile is not null.
        /// </summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append) =>
            new PdfStamper(reader, os, append, true);

        public PdfReader Reader { get; }
        public PdfWriter Writer { get; } = new PdfWriter();
        public PdfSignatureAppearance SignatureAppearance { get; }
        /// <summary>
        /// Only recorded in the revision's Flattened flag; iTextSharp flattens the form fields into
        /// page content on close.
        /// </summary>
        public bool FormFlattening { get; set; }
        public Dictionary<string, string> MoreInfo { get; set; }

        public PdfContentByte GetUnderContent(int pageNum) => new PdfContentByte(this, pageNum, true);
        public PdfContentByte GetOverContent(int pageNum) => new PdfContentByte(this, pageNum, false);

        /// <summary>Only PdfSignature's uncalled AddSignatureAppearance uses this.</summary>
        public void AddAnnotation(PdfAnnotation annot, int page) { }

        public void RemoveSignatureField(string[] names) => Removed.AddRange(names);

        /// <summary>The changes made through this stamper, as one record.</summary>
        RevisionRecord Changes() => new RevisionRecord
        {
            Removed = Removed.ToList(), Info = MoreInfo ?? new Dictionary<string, string>(), Images = Images.ToList(),
            OwnerPasswordHash = Writer.OwnerPasswordHash, UserPasswordHash = Writer.UserPasswordHash, Permissions = Writer.Permissions, Flattened = FormFlattening
        };

        /// <summary>What comes before this stamper's own revision.</summary>
        internal byte[] Prefix()
        {
            if (append) return Reader.Data;
            var ms = new MemoryStream();
            ms.Write(Reader.Data, 0, (int)Reader.OriginalLength);
            if (signing)
            {
                // a rewritten document before a signature: its whole state in one revision
                var full = Reader.State.ToFullRecord(out var contents);
                byte[] block = RevisionBlock.Encode(JsonConvert.SerializeObject(full), contents);
                ms.Write(block, 0, block.Length);
            }
            return ms.ToArray();
        }

        /// <summary>The record of the signature's revision: the stamper's changes and the signature fields.</summary>
        internal string SignatureRecord(IEnumerable<SignatureFieldRecord> fields)
        {
            var record = Changes();
            record.Fields = fields.ToList();
            return JsonConvert.SerializeObject(record);
        }

        internal void Write(byte[] prefix, string recordJson, Dictionary<string, string> contents)
        {
            closed = true;
            os.Write(prefix, 0, prefix.Length);
            byte[] block = RevisionBlock.Encode(recordJson, contents);
            os.Write(block, 0, block.Length);
            os.Flush();
        }

        public void Close()
        {
            if (closed || signing) return;
            RevisionRecord record;
            Dictionary<string, string> contents = null;
            if (append)
            {
                record = Changes();
            }
            else
            {
                foreach (var name in Removed) Reader.State.Remove(name);
                var changes = Changes();
                record = Reader.State.ToFullRecord(out contents);
                foreach (var i in changes.Info) record.Info[i.Key] = i.Value;
                record.Images.AddRange(changes.Images);
                if (changes.OwnerPasswordHash != null) { record.OwnerPasswordHash = changes.OwnerPasswordHash; record.UserPasswordHash = changes.UserPasswordHash; record.Permissions = changes.Permissions; }
                record.Flattened |= changes.Flattened;
            }
            Write(Prefix(), JsonConvert.SerializeObject(record), contents);
        }

        public void Dispose() => Close();
    }
}
