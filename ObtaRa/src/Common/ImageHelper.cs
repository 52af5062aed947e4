using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Sign.Common
{
    public static class ImageHelper
    {
        /// <summary>
        /// 获取可绘制的显示图片，按指定大小缩放(大小为空时保持原大小)
        /// </summary>
        public static Bitmap GetShowImage(byte[] imageData, Size size)
        {
            // The result is a new bitmap drawn from source, so it does not depend on the stream
            // staying open.
            using (var source = Image.FromStream(new MemoryStream(imageData)))
            {
                // A zero or negative dimension keeps the source size.
                if (size.Width <= 0 || size.Height <= 0) size = source.Size;
                var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bitmap))
                {
                    // The white background replaces transparent areas, because the image is later
                    // saved as JPEG, which has no alpha.
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // The image is stretched to the target size without keeping its aspect ratio.
                    g.DrawImage(source, new Rectangle(Point.Empty, size));
                }
                return bitmap;
            }
        }

        /// <summary>
        /// 图片转为JPG数据
        /// </summary>
        public static byte[] ImageToBuffer(Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
