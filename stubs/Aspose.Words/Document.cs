// Stand-in for Aspose.Words (paid licence, not to be used): Document reads a .docx (the body of
// word/document.xml: paragraphs, runs, tables, bookmarks, legacy form fields) and saves a minimal PDF
// that shows the paragraphs and table rows as text; DocumentBuilder moves and writes as ReportHelper
// and WordUtils need. Shapes, page images and printing, which only WordUtils' uncalled helpers use,
// have plain bodies.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Aspose.Words.Drawing;
using Aspose.Words.Saving;
using Aspose.Words.Tables;

namespace Aspose.Words
{
    public class Document : CompositeNode
    {
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        Document() { }

        public Document(string fileName)
        {
            XDocument xml;
            using (var zip = ZipFile.OpenRead(fileName))
            {
                var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("Not a Word document: " + fileName);
                using (var s = entry.Open()) xml = XDocument.Load(s);
            }
            var body = xml.Root.Element(W + "body") ?? throw new InvalidDataException("Word document without a body: " + fileName);
            ReadBlocks(body, this);
        }

        void ReadBlocks(XElement container, CompositeNode into)
        {
            foreach (var e in container.Elements())
            {
                if (e.Name == W + "p") into.AppendChild(ReadParagraph(e));
                else if (e.Name == W + "tbl")
                {
                    var table = (Table)into.AppendChild(new Table(this));
                    foreach (var tr in e.Elements(W + "tr"))
                    {
                        var row = (Row)table.AppendChild(new Row(this));
                        foreach (var tc in tr.Elements(W + "tc")) ReadBlocks(tc, row.AppendChild(new Cell(this)) as CompositeNode);
                    }
                }
                else if (e.Name == W + "sdt") ReadBlocks(e.Element(W + "sdtContent") ?? e, into);
            }
        }

        Paragraph ReadParagraph(XElement p)
        {
            var paragraph = new Paragraph(this);
            foreach (var e in p.Descendants())
            {
                if (e.Name == W + "bookmarkStart") paragraph.AppendChild(new BookmarkStart((string)e.Attribute(W + "name")));
                else if (e.Name == W + "ffData") paragraph.AppendChild(new FormFieldStart((string)e.Element(W + "name")?.Attribute(W + "val") ?? ""));
                else if (e.Name == W + "t") paragraph.AppendChild(new Run(this, e.Value));
                else if (e.Name == W + "tab") paragraph.AppendChild(new Run(this, "\t"));
            }
            return paragraph;
        }

        public Range Range => new Range(this);

        /// <summary>The pages the saved PDF has.</summary>
        public int PageCount => PdfWriter.Pages(Lines()).Count;

        /// <summary>The text lines of the document: one per paragraph, one per table row with its cells side by side.</summary>
        internal List<string> Lines()
        {
            var lines = new List<string>();
            foreach (var node in Children)
            {
                if (node is Paragraph p) lines.Add(p.Text);
                else if (node is Table t)
                    foreach (var row in t.Rows)
                        lines.Add(string.Join("  |  ", row.Cells.Select(c => string.Join(" ", c.Paragraphs.Select(x => x.Text)).Trim())));
            }
            return lines;
        }

        public void Save(string fileName, SaveFormat format)
        {
            if (format != SaveFormat.Pdf) throw new NotSupportedException("This stand-in saves PDF only.");
            File.WriteAllBytes(fileName, PdfWriter.Write(Lines()));
        }

        /// <summary>Page images are not made by this stand-in (only WordUtils' uncalled WordToImage asks).</summary>
        public void Save(Stream stream, ImageSaveOptions options) => throw new NotSupportedException("This stand-in renders no page images.");

        /// <summary>There is no printer here (only a print run asks).</summary>
        public void Print() => throw new NotSupportedException("This stand-in does not print.");

        public void Print(string printerName) => throw new NotSupportedException("This stand-in does not print.");

        internal override Node CloneNode(bool deep) => CloneInto(new Document(), deep);
    }

    public class DocumentBuilder
    {
        readonly Document document;
        Paragraph paragraph;
        int position;

        public DocumentBuilder(Document doc)
        {
            document = doc;
            paragraph = doc.Descendants().OfType<Paragraph>().FirstOrDefault() ?? (Paragraph)doc.AppendChild(new Paragraph(doc));
            position = 0;
        }

        public Paragraph CurrentParagraph => paragraph;

        /// <summary>Moves just after the start of the bookmark.</summary>
        public bool MoveToBookmark(string bookmarkName)
        {
            var start = document.Descendants().OfType<BookmarkStart>().FirstOrDefault(b => b.Name == bookmarkName);
            if (start == null) return false;
            paragraph = (Paragraph)start.ParentNode;
            position = paragraph.Children.IndexOf(start) + 1;
            return true;
        }

        /// <summary>Moves to the start of a cell's first paragraph (tables counted among the body's children).</summary>
        public void MoveToCell(int tableIndex, int rowIndex, int columnIndex, int characterIndex)
        {
            var table = document.Children.OfType<Table>().ElementAt(tableIndex);
            var cell = table.Rows[rowIndex].Cells[columnIndex];
            paragraph = cell.Paragraphs.Count > 0 ? cell.Paragraphs[0] : (Paragraph)cell.AppendChild(new Paragraph(document));
            position = 0;
        }

        public void Write(string text) => InsertNode(new Run(document, text));

        public void InsertNode(Node node)
        {
            position = Math.Min(position, paragraph.Children.Count);
            paragraph.InsertAt(position++, node);
        }

        /// <summary>Only WordUtils' uncalled InsertShape uses this: the image is kept in the paragraph as a shape.</summary>
        public Shape InsertImage(byte[] imageBytes) => InsertImage(imageBytes, 0, 0);

        public Shape InsertImage(byte[] imageBytes, double width, double height)
        {
            var shape = new Shape(document, ShapeType.Image) { Width = width, Height = height };
            shape.ImageData.ImageBytes = imageBytes;
            InsertNode(shape);
            return shape;
        }
    }
}

namespace Aspose.Words.Drawing
{
    public enum ShapeType { Image }
    public enum WrapType { None, Inline, Square }
    public enum RelativeHorizontalPosition { Column, Page, Margin }
    public enum VerticalAlignment { None, Top, Center, Bottom }
    public enum HorizontalAlignment { None, Left, Center, Right }

    public class ImageData
    {
        public byte[] ImageBytes { get; set; }

        /// <summary>The picture's own size, read from its bytes.</summary>
        public ImageSize ImageSize
        {
            get
            {
                using (var image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(ImageBytes)))
                    return new ImageSize { WidthPoints = image.Width * 72.0 / image.HorizontalResolution, HeightPoints = image.Height * 72.0 / image.VerticalResolution };
            }
        }
    }

    public class ImageSize
    {
        public double WidthPoints { get; internal set; }
        public double HeightPoints { get; internal set; }
    }

    /// <summary>Only WordUtils' uncalled helpers use shapes: they keep what is set and are not drawn.</summary>
    public class Shape : Node
    {
        public Shape(Document doc, ShapeType type) { }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool BehindText { get; set; }
        public ImageData ImageData { get; } = new ImageData();
        public WrapType WrapType { get; set; }
        public RelativeHorizontalPosition RelativeHorizontalPosition { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        internal override Node CloneNode(bool deep) => this;
    }
}

namespace Aspose.Words.Saving
{
    /// <summary>Only WordUtils' uncalled WordToImage uses this.</summary>
    public class ImageSaveOptions
    {
        public ImageSaveOptions(SaveFormat format) { }
        public float Resolution { get; set; }
        public bool PrettyFormat { get; set; }
        public bool UseAntiAliasing { get; set; }
        public bool UseHighQualityRendering { get; set; }
        public int PageIndex { get; set; }
    }
}
