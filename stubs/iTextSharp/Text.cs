// Stand-in for iTextSharp 5 (iTextSharp.text and iTextSharp.text.io): rectangles, images, fonts and
// byte-range streams, as far as PdfSignature uses them.
using System;
using System.IO;
using iTextSharp.text.pdf;

namespace iTextSharp.text
{
    public class Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury)
        {
            // Corners are normalised here, so Width and Height are never negative. iTextSharp
            // keeps the corners as given, and its Width is urx minus llx until Normalize is
            // called.
            Left = Math.Min(llx, urx); Bottom = Math.Min(lly, ury); Right = Math.Max(llx, urx); Top = Math.Max(lly, ury);
        }
        public float Left { get; }
        public float Bottom { get; }
        public float Right { get; }
        public float Top { get; }
        public float Width => Right - Left;
        public float Height => Top - Bottom;
    }

    public class BaseColor
    {
        public BaseColor(System.Drawing.Color color) { Color = color; }
        public System.Drawing.Color Color { get; }
    }

    public class Font
    {
        public const int NORMAL = 0;
        public const int BOLD = 1;
        public Font(BaseFont baseFont, float size, int style = NORMAL, BaseColor color = null)
        {
            BaseFont = baseFont; Size = size; Style = style; Color = color;
        }
        public BaseFont BaseFont { get; }
        public float Size { get; }
        public int Style { get; }
        public BaseColor Color { get; }
    }

    public class Phrase
    {
        public Phrase(string content, Font font) { Content = content ?? ""; Font = font; }
        public string Content { get; }
        public Font Font { get; }
    }

    /// <summary>An image: its bytes (any format System.Drawing reads), pixel size, placement and scale.</summary>
    public class Image
    {
        public byte[] RawData { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
        public float AbsoluteX { get; private set; }
        public float AbsoluteY { get; private set; }
        public float ScaledWidth { get; private set; }
        public float ScaledHeight { get; private set; }

        public static Image GetInstance(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return GetInstance(ms.ToArray());
            }
        }

        /// <summary>
        /// Decoding is left to System.Drawing, which throws ArgumentException on bytes it cannot
        /// read. Width and Height are the bitmap's pixel size, and ScaledWidth and ScaledHeight
        /// start equal to them until ScaleToFit changes them.
        /// </summary>
        public static Image GetInstance(byte[] data)
        {
            using (var img = System.Drawing.Image.FromStream(new MemoryStream(data)))
            {
                return new Image { RawData = data, Width = img.Width, Height = img.Height, ScaledWidth = img.Width, ScaledHeight = img.Height };
            }
        }

        public void SetAbsolutePosition(float x, float y) { AbsoluteX = x; AbsoluteY = y; }

        /// <summary>Scales to fit the box, keeping the aspect ratio.</summary>
        public void ScaleToFit(float fitWidth, float fitHeight)
        {
            float scale = Math.Min(fitWidth / Width, fitHeight / Height);
            ScaledWidth = Width * scale;
            ScaledHeight = Height * scale;
        }
    }
}

namespace iTextSharp.text.io
{
    public interface IRandomAccessSource
    {
        long Length { get; }
        int Get(long position, byte[] bytes, int off, int len);
    }

    /// <summary>A window [offset, offset + length) of another source.</summary>
    public class WindowRandomAccessSource : IRandomAccessSource
    {
        readonly IRandomAccessSource source;
        readonly long offset;
        public WindowRandomAccessSource(IRandomAccessSource source, long offset, long length)
        {
            this.source = source; this.offset = offset; Length = length;
        }
        public long Length { get; }
        public int Get(long position, byte[] bytes, int off, int len)
        {
            if (position >= Length) return -1;
            return source.Get(offset + position, bytes, off, (int)Math.Min(len, Length - position));
        }
    }

    public class RASInputStream : Stream
    {
        readonly IRandomAccessSource source;
        long position;
        public RASInputStream(IRandomAccessSource source) { this.source = source; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = source.Get(position, buffer, offset, count);
            if (n <= 0) return 0;
            position += n;
            return n;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => source.Length;
        public override long Position { get => position; set => position = value; }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

namespace iTextSharp.text.exceptions
{
    /// <summary>Thrown by PdfReader when a document needs a user password that was not given.</summary>
    public class BadPasswordException : System.IO.IOException
    {
        public BadPasswordException(string message) : base(message) { }
    }
}
