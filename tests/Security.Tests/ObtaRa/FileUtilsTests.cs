/*
 * Exercises FileUtils helpers: mapping DataTable rows onto objects, copying files, making and
 * clearing files in the report folder, locating the sign-log database, and drawing a text
 * watermark. The class shares the "report folder" collection with ReportTests, and tests in one
 * collection do not run in parallel with each other; this one clears files that report generation
 * also writes there.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using ObtaRa;
using Xunit;

namespace Security.Tests.ObtaRa
{
    [Collection("report folder")]
    public class FileUtilsTests
    {
        public class Counted
        {
            public int? Count { get; set; }
        }

        [Fact]
        public void RowsConvertIntoNullableProperties()
        {
            var table = new DataTable();
            table.Columns.Add("Count", typeof(long));
            table.Rows.Add(3L);
            table.Rows.Add(DBNull.Value);
            // The long value 3 is narrowed into the int? property and DBNull becomes null, so the
            // projected sequence must be exactly 3 then null.
            Assert.Equal(new int?[] { 3, null }, FileUtils.ConvertTableToList<Counted>(table).Select(c => c.Count));
        }

        [Fact]
        public void CopiesAndClearsFiles()
        {
            string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
            File.WriteAllText(source, "content");
            // The copy keeps the source's extension. A source path that does not exist throws
            // FileNotFoundException instead of returning a path.
            string copy = FileUtils.CopyFile(source);
            Assert.EndsWith(".docx", copy);
            Assert.Equal("content", File.ReadAllText(copy));
            Assert.Throws<FileNotFoundException>(() => FileUtils.CopyFile(source + ".missing"));

            // Returns a path with the given suffix inside a folder named Report. The file exists
            // only once it is written below, which gives ClearTempFile something to delete.
            string report = FileUtils.GetApplicationDataForldFile(".Pdf");
            Assert.Equal("Report", Path.GetFileName(Path.GetDirectoryName(report)));
            File.WriteAllText(report, "x");
            FileUtils.ClearTempFile();
            Assert.False(File.Exists(report));
        }

        [Fact]
        public void DatabaseLivesInTheSignLogFolder()
        {
            string db = FileUtils.GetDbFile("SignLogSlt.db");
            Assert.Equal("GDSignLog", Path.GetFileName(Path.GetDirectoryName(db)));
            Assert.Equal("SignLogSlt.db", Path.GetFileName(db));
            // Asking for the database path also leaves a marker text file beside it in the
            // GDSignLog folder.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(db), "电子签章日志勿删.txt")));
        }

        [Fact]
        public void WatermarkIsDrawnAcrossTheImage()
        {
            using (var bmp = new Bitmap(200, 200))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                FileUtils.WaterImageText(g, bmp.Size, 10.5f, 25, 35, "evridor");
                // Samples every fourth pixel in each direction, 50 × 50 = 2500 points, and counts
                // the ones no longer white. More than 20 means text actually landed on the image.
                int marked = 0;
                for (int x = 0; x < 200; x += 4)
                    for (int y = 0; y < 200; y += 4)
                        if (bmp.GetPixel(x, y).ToArgb() != Color.White.ToArgb()) marked++;
                Assert.True(marked > 20, "watermark pixels: " + marked);
            }
        }
    }
}
