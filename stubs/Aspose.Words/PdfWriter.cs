// Stand-in for Aspose.Words' PDF output: a minimal PDF of text lines on A4 pages in the standard CJK
// font STSong-Light (UniGB-UCS2-H, not embedded), with a ToUnicode map so the text can be extracted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Aspose.Words
{
    internal static class PdfWriter
    {
        const float FontSize = 10.5f, Leading = 16f, Margin = 56f, PageWidth = 595f, PageHeight = 842f;
        const int LinesPerPage = (int)((PageHeight - 2 * Margin) / Leading);

        /// <summary>The lines wrapped to the page width (a CJK character is a full em, others half).</summary>
        static IEnumerable<string> Wrap(string line)
        {
            float max = (PageWidth - 2 * Margin) / FontSize, width = 0;
            var current = new StringBuilder();
            foreach (char c in line.Replace("\t", "    "))
            {
                float w = c >= 0x2E80 ? 1f : 0.5f;
                if (width + w > max) { yield return current.ToString(); current.Clear(); width = 0; }
                current.Append(c);
                width += w;
            }
            yield return current.ToString();
        }

        public static List<List<string>> Pages(List<string> lines)
        {
            var all = lines.SelectMany(Wrap).ToList();
            var pages = new List<List<string>>();
            for (int i = 0; i < all.Count || pages.Count == 0; i += LinesPerPage) pages.Add(all.Skip(i).Take(LinesPerPage).ToList());
            return pages;
        }

        static string Hex(string text) => "<" + string.Concat(text.Select(c => ((int)c).ToString("X4"))) + ">";

        public static byte[] Write(List<string> lines)
        {
            var pages = Pages(lines);
            var objects = new List<string>();
            int fontId = 3, descendantId = 4, toUnicodeId = 5, firstPageId = 6;
            var kids = string.Join(" ", pages.Select((p, i) => (firstPageId + 2 * i) + " 0 R"));
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>");
            objects.Add("<< /Type /Font /Subtype /Type0 /BaseFont /STSong-Light /Encoding /UniGB-UCS2-H /DescendantFonts [" + descendantId + " 0 R] /ToUnicode " + toUnicodeId + " 0 R >>");
            objects.Add("<< /Type /Font /Subtype /CIDFontType2 /BaseFont /STSong-Light /CIDSystemInfo << /Registry (Adobe) /Ordering (GB1) /Supplement 2 >> " +
                "/FontDescriptor << /Type /FontDescriptor /FontName /STSong-Light /Flags 6 /FontBBox [-25 -254 1000 880] /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 93 >> /DW 1000 /W [1 95 500] >>");
            var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CMapName /UCS2-Identity def /CMapType 2 def\n" +
                "1 begincodespacerange <0000> <FFFF> endcodespacerange\n");
            for (int hi = 0; hi < 256; hi += 100)
            {
                int count = Math.Min(100, 256 - hi);
                cmap.Append(count + " beginbfrange\n");
                for (int h = hi; h < hi + count; h++) cmap.AppendFormat("<{0:X2}00> <{0:X2}FF> <{0:X2}00>\n", h);
                cmap.Append("endbfrange\n");
            }
            cmap.Append("endcmap CMapName currentdict /CMap defineresource pop end end");
            objects.Add(Stream(cmap.ToString()));
            foreach (var page in pages)
            {
                var content = new StringBuilder("BT /F1 " + FontSize.ToString(CultureInfo.InvariantCulture) + " Tf " + Leading.ToString(CultureInfo.InvariantCulture) + " TL " +
                    Margin.ToString(CultureInfo.InvariantCulture) + " " + (PageHeight - Margin).ToString(CultureInfo.InvariantCulture) + " Td\n");
                foreach (var line in page) content.Append(Hex(line)).Append(" Tj T*\n");
                content.Append("ET");
                int contentId = objects.Count + 2;
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 " + fontId + " 0 R >> >> /Contents " + contentId + " 0 R >>");
                objects.Add(Stream(content.ToString()));
            }

            var pdf = new MemoryStream();
            void Put(string s) { var b = Encoding.ASCII.GetBytes(s); pdf.Write(b, 0, b.Length); }
            Put("%PDF-1.4\n");
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Position);
                Put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            long xref = pdf.Position;
            Put("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
            Put("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return pdf.ToArray();
        }

        static string Stream(string data) => "<< /Length " + Encoding.ASCII.GetByteCount(data) + " >>\nstream\n" + data + "\nendstream";
    }
}
