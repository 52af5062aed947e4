// Stand-in for iTextSharp 5 (iTextSharp.text.pdf, reading side). A document is the input bytes (a PDF
// from any producer) followed by the revisions this stand-in appends. Each revision is one block:
//   "\n%ITXS " + Base64(JSON { R: record as JSON text, C: { field name: signature contents (Base64) } }) + "\n%%EOF\n"
// The record lists what the revision adds or removes (signature fields, document-info entries,
// image placements, encryption); a Full record replaces the whole state. PdfReader replays the
// blocks. Page count, size and rotation come from the original bytes (A4 and 0 where absent).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.io;
using iTextSharp.text.pdf.security;
using Newtonsoft.Json;

namespace iTextSharp.text.pdf
{
    /// <summary>
    /// PdfReader checks for a PDF header, has RevisionBlock.ReadAll cut the appended blocks off the
    /// input, and applies them in order to one DocumentState, where a later field of the same name
    /// replaces the earlier one. AcroFields then reads and edits that state in memory only; nothing
    /// it changes is written back. Page size and rotation are found by regex in the bytes before
    /// the first block. Passwords are compared as SHA-256 hex against the hashes the blocks carry.
    /// The PdfObject types are only a small dictionary model for the /F flags of a widget.
    /// </summary>
    public class PdfObject { }

    public class PdfName : PdfObject
    {
        public static readonly PdfName F = new PdfName("F"), FF = new PdfName("Ff"), SIGFLAGS = new PdfName("SigFlags"), V = new PdfName("V");
        public PdfName(string name) { Name = name; }
        public string Name { get; }
        public override bool Equals(object obj) => obj is PdfName n && n.Name == Name;
        public override int GetHashCode() => Name.GetHashCode();
    }

    public class PdfNumber : PdfObject
    {
        public PdfNumber(int value) { IntValue = value; }
        public int IntValue { get; }
    }

    public class PdfIndirectReference : PdfObject { }

    public class PdfDictionary : PdfObject
    {
        readonly Dictionary<PdfName, PdfObject> entries = new Dictionary<PdfName, PdfObject>();
        public PdfObject Get(PdfName key) => entries.TryGetValue(key, out var v) ? v : null;
        public void Put(PdfName key, PdfObject value) => entries[key] = value;
        public void Remove(PdfName key) => entries.Remove(key);
    }

    /// <summary>A signature field as a revision records it.</summary>
    public class SignatureFieldRecord
    {
        public string Name { get; set; }
        public int Page { get; set; }
        public float[] Rect { get; set; } = new float[4];
        public int Flags { get; set; }
        public int CertificationLevel { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }
        public DateTime Time { get; set; }
        /// <summary>For a widget of another field's signature (saddle and multi-position seals): that field's name.</summary>
        public string CompanionOf { get; set; }
        public PdfESealSimpleData ESealSimpleData { get; set; }
    }

    public class ImageRecord
    {
        public int Page { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public bool UnderText { get; set; }
        public string Sha256 { get; set; }
    }

    public class RevisionRecord
    {
        public bool Full { get; set; }
        public List<SignatureFieldRecord> Fields { get; set; } = new List<SignatureFieldRecord>();
        public List<string> Removed { get; set; } = new List<string>();
        public Dictionary<string, string> Info { get; set; } = new Dictionary<string, string>();
        public List<ImageRecord> Images { get; set; } = new List<ImageRecord>();
        /// <summary>SHA-256 (hex) of the owner password, when the revision encrypts the document.</summary>
        public string OwnerPasswordHash { get; set; }
        /// <summary>SHA-256 (hex) of the user password, when one is needed to open the document.</summary>
        public string UserPasswordHash { get; set; }
        public int Permissions { get; set; }
        public bool Flattened { get; set; }
    }

    internal class RevisionBlock
    {
        public string R { get; set; }
        public Dictionary<string, string> C { get; set; } = new Dictionary<string, string>();
        [JsonIgnore] public long Start;
        [JsonIgnore] public long End;
        [JsonIgnore] public RevisionRecord Record;

        internal const string Marker = "\n%ITXS ";

        public static byte[] Encode(string recordJson, Dictionary<string, string> contents)
        {
            string json = JsonConvert.SerializeObject(new RevisionBlock { R = recordJson, C = contents ?? new Dictionary<string, string>() });
            return Encoding.ASCII.GetBytes(Marker + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) + "\n%%EOF\n");
        }

        /// <summary>The blocks at the end of the data, in order; originalLength is where the first begins.</summary>
        public static List<RevisionBlock> ReadAll(byte[] data, out long originalLength)
        {
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(data);
            var blocks = new List<RevisionBlock>();
            originalLength = data.Length;
            int at = text.IndexOf(Marker, StringComparison.Ordinal);
            while (at >= 0)
            {
                int end = text.IndexOf("\n%%EOF\n", at + Marker.Length, StringComparison.Ordinal);
                if (end < 0) break;
                try
                {
                    string b64 = text.Substring(at + Marker.Length, end - at - Marker.Length);
                    var block = JsonConvert.DeserializeObject<RevisionBlock>(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
                    block.Record = JsonConvert.DeserializeObject<RevisionRecord>(block.R);
                    block.Start = at;
                    block.End = end + 7;
                    if (blocks.Count == 0) originalLength = at;
                    blocks.Add(block);
                }
                catch (FormatException) { }
                at = text.IndexOf(Marker, end, StringComparison.Ordinal);
            }
            return blocks;
        }
    }

    /// <summary>The replayed state of a document.</summary>
    internal class DocumentState
    {
        public readonly List<SignatureFieldRecord> Fields = new List<SignatureFieldRecord>();
        public readonly Dictionary<string, string> Contents = new Dictionary<string, string>();
        public readonly Dictionary<string, RevisionBlock> FieldBlock = new Dictionary<string, RevisionBlock>();
        public Dictionary<string, string> Info = new Dictionary<string, string>();
        public List<ImageRecord> Images = new List<ImageRecord>();
        public string OwnerPasswordHash, UserPasswordHash;
        public int Permissions;
        public bool Flattened;

        public void Apply(RevisionBlock block)
        {
            var r = block.Record;
            if (r.Full)
            {
                Fields.Clear(); Contents.Clear(); FieldBlock.Clear(); Info.Clear(); Images.Clear();
                OwnerPasswordHash = UserPasswordHash = null; Permissions = 0; Flattened = false;
            }
            foreach (var f in r.Fields)
            {
                Fields.RemoveAll(x => x.Name == f.Name);
                Fields.Add(f);
                FieldBlock[f.Name] = block;
            }
            foreach (var c in block.C) Contents[c.Key] = c.Value;
            foreach (var name in r.Removed) Remove(name);
            foreach (var i in r.Info) Info[i.Key] = i.Value;
            Images.AddRange(r.Images);
            if (r.OwnerPasswordHash != null) { OwnerPasswordHash = r.OwnerPasswordHash; UserPasswordHash = r.UserPasswordHash; Permissions = r.Permissions; }
            Flattened |= r.Flattened;
        }

        public void Remove(string name)
        {
            Fields.RemoveAll(x => x.Name == name);
            Contents.Remove(name);
            FieldBlock.Remove(name);
        }

        /// <summary>The signature contents of a field: its own, or the contents of the field it is a widget of.</summary>
        public string ContentsOf(SignatureFieldRecord f) => Contents.TryGetValue(f.CompanionOf ?? f.Name, out var c) ? c : null;

        /// <summary>The whole state as one Full record, with the contents beside it.</summary>
        public RevisionRecord ToFullRecord(out Dictionary<string, string> contents)
        {
            contents = new Dictionary<string, string>(Contents);
            return new RevisionRecord
            {
                Full = true, Fields = Fields.ToList(), Info = new Dictionary<string, string>(Info), Images = Images.ToList(),
                OwnerPasswordHash = OwnerPasswordHash, UserPasswordHash = UserPasswordHash, Permissions = Permissions, Flattened = Flattened
            };
        }

        internal static string Hash(string password)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""))).Replace("-", "");
        }
    }

    public class RandomAccessFileOrArray : IRandomAccessSource
    {
        internal readonly byte[] Data;
        /// <summary>
        /// forceRead is ignored here and the whole file is read into memory at once; in iTextSharp
        /// a false value leaves the file on disk and reads it as needed.
        /// </summary>
        public RandomAccessFileOrArray(string filename, bool forceRead) { Data = File.ReadAllBytes(filename); }
        public RandomAccessFileOrArray(byte[] data) { Data = data; }
        public long Length => Data.Length;
        public int Get(long position, byte[] bytes, int off, int len)
        {
            if (position >= Data.Length) return -1;
            int n = (int)Math.Min(len, Data.Length - position);
            Array.Copy(Data, position, bytes, off, n);
            return n;
        }
        /// <summary>
        /// ReOpen and Close do nothing in this stub; in iTextSharp Close releases the underlying
        /// file or source.
        /// </summary>
        public void ReOpen() { }
        public void Close() { }
        public IRandomAccessSource CreateSourceView() => this;
    }

    public class PdfReader : IDisposable
    {
        internal readonly byte[] Data;
        internal readonly long OriginalLength;
        internal readonly List<RevisionBlock> Blocks;
        internal readonly DocumentState State = new DocumentState();
        /// <summary>SHA-256 (hex) of the password the reader was given, or null.</summary>
        readonly string givenHash;
        AcroFields acroFields;

        public PdfReader(byte[] pdfIn) : this(pdfIn, null) { }
        public PdfReader(string filename) : this(File.ReadAllBytes(filename), null) { }
        public PdfReader(string filename, byte[] ownerPassword) : this(File.ReadAllBytes(filename), ownerPassword) { }
        public PdfReader(RandomAccessFileOrArray raf, byte[] ownerPassword) : this(raf.Data, ownerPassword) { }
        public PdfReader(Stream isp, byte[] ownerPassword) : this(ReadAll(isp), ownerPassword) { }

        public PdfReader(byte[] pdfIn, byte[] ownerPassword)
        {
            string head = Encoding.ASCII.GetString(pdfIn, 0, Math.Min(1024, pdfIn.Length));
            if (!head.Contains("%PDF-")) throw new IOException("PDF header signature not found.");
            Data = pdfIn;
            givenHash = ownerPassword == null ? null : DocumentState.Hash(Encoding.UTF8.GetString(ownerPassword));
            Blocks = RevisionBlock.ReadAll(pdfIn, out OriginalLength);
            foreach (var block in Blocks) State.Apply(block);
            if (State.UserPasswordHash != null && givenHash != State.UserPasswordHash && givenHash != State.OwnerPasswordHash)
                throw new iTextSharp.text.exceptions.BadPasswordException("Bad user password");
        }

        static byte[] ReadAll(Stream s)
        {
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }

        string Original => Encoding.GetEncoding("ISO-8859-1").GetString(Data, 0, (int)OriginalLength);

        public AcroFields AcroFields => acroFields ?? (acroFields = new AcroFields(this));

        /// <summary>
        /// Always an empty dictionary in this stub, not tied to the file, so entries put here go
        /// nowhere; iTextSharp gives the catalog's AcroForm dictionary, or null when the document
        /// has none.
        /// </summary>
        public PdfDictionary AcroForm { get; } = new PdfDictionary();

        public Dictionary<string, string> Info => new Dictionary<string, string>(State.Info);

        /// <summary>The MediaBox of the page's object, else the first in the file, else A4.</summary>
        public Rectangle GetPageSize(int index)
        {
            // A page object kept in a compressed object stream is not visible to this regex, so A4
            // comes back where iTextSharp, which parses the page tree, gives the real size.
            var m = Regex.Match(PageObject(index), @"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
            if (!m.Success) m = Regex.Match(Original, @"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
            if (!m.Success) return new Rectangle(0, 0, 595, 842);
            float F(int i) => float.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
            return new Rectangle(F(1), F(2), F(3), F(4));
        }

        public int GetPageRotation(int index)
        {
            // The /Rotate value is returned as written, so -90 stays -90, and a value inherited
            // from the page tree is missed; iTextSharp normalizes the angle into 0 to 359.
            var m = Regex.Match(PageObject(index), @"/Rotate\s+(-?\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        string PageObject(int index)
        {
            var pages = Regex.Matches(Original, @"/Type\s*/Page(?![a-zA-Z])");
            if (index < 1 || index > pages.Count) return "";
            int at = pages[index - 1].Index;
            int start = Original.LastIndexOf(" obj", at, StringComparison.Ordinal);
            int end = Original.IndexOf("endobj", at, StringComparison.Ordinal);
            return Original.Substring(Math.Max(0, start), (end < 0 ? Original.Length : end) - Math.Max(0, start));
        }

        /// <summary>True when the original bytes end no revision (no %%EOF), as a file whose cross-reference had to be rebuilt.</summary>
        public bool IsRebuilt() => !Original.Contains("%%EOF");

        public bool IsEncrypted() => State.OwnerPasswordHash != null || Original.Contains("/Encrypt");

        /// <summary>
        /// Always false here, even for an encrypted document; iTextSharp reports whether the
        /// encryption also covers the metadata stream.
        /// </summary>
        public bool IsMetadataEncrypted() => false;

        public int Permissions => State.OwnerPasswordHash != null ? State.Permissions : 0;

        public bool IsOpenedWithFullPermissions =>
            State.OwnerPasswordHash == null || givenHash == State.OwnerPasswordHash;

        /// <summary>The certification level of the document's certifying signature, or NOT_CERTIFIED.</summary>
        public int GetCertificationLevel() =>
            State.Fields.Where(f => State.ContentsOf(f) != null).Select(f => f.CertificationLevel).FirstOrDefault(l => l != PdfSignatureAppearance.NOT_CERTIFIED);

        public long FileLength => Data.Length;

        /// <summary>Where the revision before the given revision length ends (the end of the original bytes at the earliest); below 1 when there is none.</summary>
        public long FirstEofPos(long revisionLength)
        {
            var ends = new[] { OriginalLength }.Concat(Blocks.Select(b => b.End)).Where(e => e < revisionLength);
            return ends.Any() ? ends.Max() : -1;
        }

        public RandomAccessFileOrArray SafeFile => new RandomAccessFileOrArray(Data);

        /// <summary>
        /// Close and Dispose do nothing in this stub; in iTextSharp they release the file the
        /// reader holds.
        /// </summary>
        public void Close() { }

        public void Dispose() { }
    }

    public class AcroFields
    {
        readonly PdfReader reader;
        internal AcroFields(PdfReader reader) { this.reader = reader; }

        public class FieldPosition
        {
            public int page;
            public Rectangle position;
        }

        public class Item
        {
            internal PdfDictionary Widget;
            /// <summary>
            /// Only index 0 gives a widget in this stub; iTextSharp returns the widget at that
            /// index among all of the field's widgets.
            /// </summary>
            public PdfDictionary GetWidget(int idx) => idx == 0 ? Widget : null;
        }

        SignatureFieldRecord Field(string name) => reader.State.Fields.FirstOrDefault(f => f.Name == name);

        SignatureFieldRecord Signed(string name)
        {
            var f = Field(name);
            if (f == null || !GetSignatureNames().Contains(name)) throw new ArgumentException("No signature field named " + name);
            return f;
        }

        /// <summary>Signed fields, in signing order. A widget of a saddle seal's signature (its owner's name ends in "_S") counts as signed too.</summary>
        public List<string> GetSignatureNames() => reader.State.Fields
            .Where(f => reader.State.ContentsOf(f) != null && (f.CompanionOf == null || f.CompanionOf.EndsWith("_S", StringComparison.OrdinalIgnoreCase)))
            .Select(f => f.Name).ToList();

        public List<string> GetBlankSignatureNames() => reader.State.Fields.Select(f => f.Name).Except(GetSignatureNames()).ToList();

        public Dictionary<string, int> GetAllCertificationLevel() => reader.State.Fields.ToDictionary(f => f.Name, f => f.CertificationLevel);

        /// <summary>Parses the field's signature; the digest it covers is every byte before its revision plus the revision's record.</summary>
        public PdfPKCS7 VerifySignature(string name, bool verify)
        {
            var f = Signed(name);
            var owner = f.CompanionOf != null ? Field(f.CompanionOf) ?? f : f;
            var block = reader.State.FieldBlock[owner.Name];
            return PdfPKCS7.Read(Convert.FromBase64String(reader.State.ContentsOf(f)), owner, reader.Data, block.Start, block.R);
        }

        RevisionBlock BlockOf(string name)
        {
            var f = Signed(name);
            return reader.State.FieldBlock[f.CompanionOf != null && reader.State.FieldBlock.ContainsKey(f.CompanionOf) ? f.CompanionOf : name];
        }

        public long GetRevisionFileLength(string name) => BlockOf(name).End;

        public List<long> GetToNextRevisionFileLength(string name) => reader.Blocks.Where(b => b.End >= BlockOf(name).End).Select(b => b.End).ToList();

        public bool SignatureCoversWholeDocument(string name) => BlockOf(name).End == reader.FileLength;

        /// <summary>True when every later revision only adds signature fields.</summary>
        public bool SignatureCoversWholeDocumentEx(string name)
        {
            long end = BlockOf(name).End;
            return reader.Blocks.Where(b => b.Start >= end).All(b => !b.Record.Full && b.Record.Removed.Count == 0 && b.Record.Images.Count == 0 && b.Record.OwnerPasswordHash == null);
        }

        public Stream ExtractRevision(string name) => ExtractRevision(GetRevisionFileLength(name));

        public Stream ExtractRevision(long length) => new MemoryStream(reader.Data, 0, (int)length, false);

        public FieldPosition GetFieldPosition(string name)
        {
            var f = Field(name);
            return f == null ? null : new FieldPosition { page = f.Page, position = new Rectangle(f.Rect[0], f.Rect[1], f.Rect[2], f.Rect[3]) };
        }

        public Item GetFieldItem(string name)
        {
            var f = Field(name);
            if (f == null) return null;
            var widget = new PdfDictionary();
            // The widget carries only /F, so any other key read from it gives null; iTextSharp's
            // widget holds the field's whole merged dictionary.
            widget.Put(PdfName.F, new PdfNumber(f.Flags));
            return new Item { Widget = widget };
        }

        /// <summary>Drops the field's signature, leaving a blank field.</summary>
        public bool ClearSignatureField(string name) => reader.State.Contents.Remove(name);

        public bool RemoveField(string name)
        {
            bool had = Field(name) != null;
            reader.State.Remove(name);
            return had;
        }
    }
}
