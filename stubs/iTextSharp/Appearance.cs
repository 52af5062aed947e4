// Stand-in for iTextSharp 5: the signature appearance (with the GM extension's reference positions)
// and the font metrics PdfSignature measures text with (CJK full width, other characters half).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf
{
    public class BaseFont
    {
        public static BaseFont CreateFont(string name, string encoding, bool embedded) => new BaseFont();

        /// <summary>Width in points: a CJK character takes the full font size, any other half of it.</summary>
        public float GetWidthPoint(string text, float fontSize) => (text ?? "").Sum(c => c >= 0x2E80 ? 1f : 0.5f) * fontSize;

        /// <summary>The descender of the font at that size (negative).</summary>
        public float GetDescentPoint(float fontSize) => -0.12f * fontSize;
    }

    public class PdfLine
    {
        internal PdfLine(float widthLeft, float descender) { WidthLeft = widthLeft; Descender = descender; }
        public float WidthLeft { get; }
        public float Descender { get; }
    }

    public class ColumnText
    {
        /// <summary>Lays the phrase on one line 20000 wide; null for an empty phrase.</summary>
        public static PdfLine GetTextLine(Phrase phrase)
        {
            if (phrase == null || phrase.Content.Length == 0) return null;
            BaseFont font = phrase.Font?.BaseFont ?? BaseFont.CreateFont("Helvetica", "", false);
            float size = phrase.Font?.Size ?? 12f;
            return new PdfLine(20000f - font.GetWidthPoint(phrase.Content, size), font.GetDescentPoint(size));
        }
    }

    public class PdfSignatureAppearance
    {
        public const int NOT_CERTIFIED = 0;
        public const int CERTIFIED_NO_CHANGES_ALLOWED = 1;
        public const int CERTIFIED_FORM_FILLING = 2;
        public const int CERTIFIED_FORM_FILLING_AND_ANNOTATIONS = 3;

        public enum RenderingMode { DESCRIPTION, NAME_AND_DESCRIPTION, GRAPHIC_AND_DESCRIPTION, GRAPHIC }

        /// <summary>Another place where the same signature's seal appears (GM extension).</summary>
        public class SealPosition
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Width { get; set; }
            public float Height { get; set; }
            public int Page { get; set; }
            public byte[] Seal { get; set; }
        }

        internal PdfSignatureAppearance(PdfStamper stamper) { Stamper = stamper; }

        internal PdfStamper Stamper { get; }
        public string Reason { get; set; }
        public string Location { get; set; }
        public DateTime SignDate { get; set; } = DateTime.Now;
        public int CertificationLevel { get; set; }
        public Image SignatureGraphic { get; set; }
        public RenderingMode SignatureRenderingMode { get; set; }
        public Font Layer2Font { get; set; }
        public string Layer2Text { get; set; }
        public string FieldName { get; private set; }
        public int Page { get; private set; } = 1;
        public Rectangle Rect { get; private set; } = new Rectangle(0, 0, 0, 0);
        internal List<SealPosition> ReferencePositions { get; private set; } = new List<SealPosition>();

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName, SizeF? sealSize)
        {
            Rect = pageRect;
            Page = page;
            FieldName = fieldName;
        }

        public void SetAppearanceReferencePositon(List<SealPosition> positions) => ReferencePositions = positions ?? new List<SealPosition>();

        /// <summary>
        /// The signature's fields: the main one, then one widget per reference position other than the
        /// main one's, named main name + "_" + number.
        /// </summary>
        internal List<SignatureFieldRecord> Fields(PdfESealSimpleData eseal, DateTime time)
        {
            var main = new SignatureFieldRecord
            {
                Name = FieldName, Page = Page, Rect = new[] { Rect.Left, Rect.Bottom, Rect.Right, Rect.Top },
                Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED, CertificationLevel = CertificationLevel,
                Reason = Reason, Location = Location, Time = time, ESealSimpleData = eseal
            };
            var fields = new List<SignatureFieldRecord> { main };
            foreach (var p in ReferencePositions.Where(p => !(p.Page == Page && p.X == Rect.Left && p.Y == Rect.Bottom)))
            {
                fields.Add(new SignatureFieldRecord
                {
                    Name = FieldName + "_" + fields.Count, Page = p.Page, Rect = new[] { p.X, p.Y, p.X + p.Width, p.Y + p.Height },
                    Flags = main.Flags, CompanionOf = FieldName, Time = time
                });
            }
            return fields;
        }
    }
}
