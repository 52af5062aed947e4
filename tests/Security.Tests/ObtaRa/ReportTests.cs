/*
 * Checks report generation from Word templates into PDF. Each template carries bookmarks whose
 * name prefixes (date_, txt_, tab_, pd_spt_, stamp_, and s_ for append mode) say which property or
 * column fills them and how. Generate reaches the non-public generator by reflection, while Docx,
 * Mark and Cell build minimal templates in place. PdfText pulls text from the resulting PDF with
 * the external pdftotext tool so the assertions can match labels followed by values. The
 * log-report test seeds the sign-log database through SignLogTests, adds five log rows and checks
 * that each one appears in the output.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using ObtaRa;
using Xunit;

namespace Security.Tests.ObtaRa
{
    [Collection("report folder")]
    public class ReportTests
    {
        /// <summary>
        /// LogOutput.tpl is expected beside the test binaries. The template test appends a suffix
        /// to this path to get one that does not exist.
        /// </summary>
        static readonly string Template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogOutput.tpl");

        /// <summary>ReportHelper.GenerateWordReport, which runs behind the licence check.</summary>
        static string Generate(string template, object data, bool append = false)
        {
            try
            {
                // The two arguments after data are passed as false and an empty string, with
                // append last; the generator defines what they mean.
                return (string)typeof(ReportHelper).GetMethod("GenerateWordReport", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { template, data, false, "", append });
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps whatever the generator throws. Rethrowing the inner exception
                // lets Assert.Throws see FileNotFoundException, ArgumentNullException or Exception
                // itself.
                throw ex.InnerException;
            }
        }

        static string PdfText(string pdf)
        {
            // -raw keeps text in content-stream order, and the trailing - sends it to standard
            // output. The output is read as UTF-8 so the Chinese labels compare correctly;
            // pdftotext has to be on the PATH.
            var info = new ProcessStartInfo("pdftotext", "-raw \"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var p = Process.Start(info))
            {
                string text = p.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting, so a full pipe cannot stall the child
                // while this thread waits for it to exit.
                p.WaitForExit();
                // Runs of spaces collapse to one space, so the expected strings can use single
                // spaces between a label and its value.
                return System.Text.RegularExpressions.Regex.Replace(text, " +", " ");
            }
        }

        /// <summary>A .docx whose body is the given WordprocessingML.</summary>
        static string Docx(string body)
        {
            // The package holds only word/document.xml. The body is wrapped in the
            // WordprocessingML namespace so the w: elements resolve.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>");
            return file;
        }

        /// <summary>
        /// Each mark is a paragraph holding a label run followed by an empty bookmark, and every
        /// mark reuses id 0. A filled value is expected right after the label, so Mark("txt_Title",
        /// label) should read as the label then the Title value.
        /// </summary>
        static string Mark(string name, string text = "") =>
            "<w:p><w:r><w:t xml:space=\"preserve\">" + text + "</w:t></w:r><w:bookmarkStart w:id=\"0\" w:name=\"" + name + "\"/><w:bookmarkEnd w:id=\"0\"/></w:p>";

        [Fact]
        public void LicenceStaysInForce()
        {
            // Through the public entry point the licence check still applies, so the returned
            // string must not be a path to a file.
            string answer = ReportHelper.OutputLogData(new LogReportData { OutTime = "now" });
            Assert.False(File.Exists(answer));
        }

        [Fact]
        public void LogReportHoldsTheTimeAndEveryRow()
        {
            // Seeds the database file first so that AddSignLog below has a database to write into.
            SignLogTests.SeedDatabase();
            // The unique title keeps these five rows apart from rows that other tests or earlier
            // runs left in the shared database.
            string title = "报表" + Guid.NewGuid().ToString("N");
            var key = iTextSharpsm2.SigningKeys.NewKey("Report Signer");
            for (int i = 1; i <= 5; i++)
            {
                var seal = new iTextSharp.sm2.PdfSignature.SignBaseData { SignTime = DateTime.Now, Seal = iTextSharpsm2.SigningKeys.SealPicture(), SealSpecificationWidth = 40, SealSpecificationHeight = 40,
                    ESealSimpleData = new iTextSharp.text.pdf.security.PdfESealSimpleData { Content = "合同专用章" } };
                string file = Path.Combine(iTextSharpsm2.SigningKeys.Dir, Guid.NewGuid().ToString("N") + ".pdf");
                File.WriteAllBytes(file, iTextSharpsm2.SigningKeys.Pdf());
                Assert.True(global::ObtaRa.DB.SQLiteDbMgr.AddSignLog(seal, key, Sign.Data.SealSignType.Normal, file, title + "-" + i, "", "操作员", "", false).Success);
            }
            var table = (DataTable)global::ObtaRa.DB.SQLiteDbMgr.GetLogInfo(docTitle: title).Data;

            string pdf = Generate(Template, new LogReportData { OutTime = "2026-12-14 09:30", LogData = table });

            Assert.Equal("Report", Path.GetFileName(Path.GetDirectoryName(pdf)));
            string text = PdfText(pdf);
            Assert.Contains("导出时间：2026-12-14 09:30", text);
            foreach (DataRow row in table.Rows)
                Assert.Contains(((DateTime)row["LogTime"]).ToString() + " | " + row["LogDocTitle"] + " | 合同专用章 | 普通盖章", text);
            // The signer's subject appears once per row, 5 in all, while the operator name passed
            // to AddSignLog must not appear.
            Assert.Equal(5, System.Text.RegularExpressions.Regex.Matches(text, "CN=Report Signer").Count);
            Assert.DoesNotContain("操作员", text);
        }

        [Fact]
        public void TemplateAndDataAreChecked()
        {
            // Three failures: a template path that does not exist, a template with no binding
            // bookmark (the message carries the no-label text), and null data.
            Assert.Throws<FileNotFoundException>(() => Generate(Template + ".missing", new LogReportData()));
            Assert.Contains("未找到数据绑定标签", Assert.Throws<Exception>(() => Generate(Docx("<w:p><w:r><w:t>plain</w:t></w:r></w:p>"), new LogReportData())).Message);
            Assert.Throws<ArgumentNullException>(() => Generate(Template, null));
            // no values: the marks are removed and nothing is written
            Assert.DoesNotContain("tab_", PdfText(Generate(Template, new LogReportData())));
        }

        /// <summary>
        /// Signed and SignedOn, and Title and TitleNote, share prefixes; the test uses them to
        /// check that a mark binds only to the exact property name.
        /// </summary>
        public class Dated
        {
            public DateTime Signed { get; set; }
            public DateTime SignedOn { get; set; }
            public DateTime Due { get; set; }
            public string Title { get; set; }
            public string TitleNote { get; set; }
            public string Other { get; set; }
        }

        [Fact]
        public void DatesTakeTheirFormatAndTextTakesItsMark()
        {
            // Suffix _3 and suffix _M04 pick different date formats, and _M1 still fills its mark.
            // The _X suffix and the run-together TitleX fill nothing, and the s_ mark is left for
            // append mode.
            string template = Docx(Mark("date_Signed_3", "签署：") + Mark("date_Signed_M04", "时刻：") + Mark("date_Due", "到期：") +
                Mark("txt_Title", "标题：") + Mark("txt_Title_M1", "副本：") + Mark("txt_Title_X", "不填：") + Mark("txt_TitleX", "不符：") + Mark("s_txt_Other", "追加：") +
                Mark("date_SignedOn_1", "签于：") + Mark("txt_TitleNote_M1", "附注："));

            // Due is DateTime.MaxValue, which must print as the date labels with no numbers.
            // SignedOn and TitleNote stay unset, and Other must stay out in normal mode because
            // its mark starts with s_.
            string text = PdfText(Generate(template, new Dated { Signed = new DateTime(2026, 1, 2, 3, 4, 5), Due = DateTime.MaxValue, Title = "合同", Other = "后填" }));

            Assert.Contains("签署：2026年1月2日", text);
            Assert.Contains("时刻：2026-01-02 03:04:05", text);
            Assert.Contains("到期：年 月 日", text);
            Assert.Contains("标题：合同", text);
            Assert.Contains("副本：合同", text);
            Assert.DoesNotContain("不填：合同", text);
            Assert.DoesNotContain("不符：合同", text);
            // a longer property's marks take only that property's value
            Assert.DoesNotContain("2026-1-2", text);
            Assert.DoesNotContain("附注：合同", text);
            Assert.DoesNotContain("后填", text);

            // in append mode only the s_ marks are filled
            string appended = PdfText(Generate(template, new Dated { Title = "合同", Other = "后填" }, append: true));
            Assert.Contains("追加：后填", appended);
            Assert.DoesNotContain("标题：合同", appended);
        }

        /// <summary>
        /// A table cell holding either a bookmarked paragraph or plain text; with no arguments it
        /// is an empty cell.
        /// </summary>
        static string Cell(string mark = null, string text = "") =>
            "<w:tc>" + (mark == null ? "<w:p><w:r><w:t>" + text + "</w:t></w:r></w:p>" : Mark(mark, text)) + "</w:tc>";

        [Fact]
        public void TableColumnsSplitTextAndFloatingPictureLandInPlace()
        {
            // First table: column marks for A and B, then a row whose tab_Rows_R_1 mark is where
            // data rows go. Second table: a split-text mark over two cells. Last comes the stamp
            // bookmark for the picture.
            string file = Docx("<w:tbl><w:tr>" + Cell("tab_Rows_A", "甲列") + Cell("tab_Rows_B", "乙列") + "</w:tr><w:tr>" + Cell("tab_Rows_R_1") + Cell() + "</w:tr></w:tbl>" +
                "<w:tbl><w:tr>" + Cell("pd_spt_C2_M2") + Cell() + "</w:tr></w:tbl>" + Mark("stamp_seal"));
            var doc = new Aspose.Words.Document(file);
            var builder = new Aspose.Words.DocumentBuilder(doc);
            var data = new DataTable();
            data.Columns.Add("A");
            data.Columns.Add("B");
            data.Rows.Add("a1", "b1");

            // a mark of another table takes no column of this one
            global::ObtaRa.Word.WordUtils.AddDataToTable(doc, builder, "tab_Rows_R_1", data, new System.Collections.Generic.List<string> { "tab_Other_A", "tab_Rows_A", "tab_Rows_B" });
            // C2 is read from before the merge marker M2
            global::ObtaRa.Word.WordUtils.AddSplitText(doc, builder, new System.Collections.Generic.List<string> { "pd_spt_C2_M2" }, "丙丁");
            // no size given: the picture keeps its own
            global::ObtaRa.Word.WordUtils.InsertShape(doc, builder, "stamp_seal", "", iTextSharpsm2.SigningKeys.SealPicture());

            // The builder is left at the stamp paragraph, which must hold exactly one shape with a
            // positive size.
            var shape = builder.CurrentParagraph.ChildNodes.OfType<Aspose.Words.Drawing.Shape>().Single();
            Assert.True(shape.Width > 0 && shape.Height > 0);
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
            // Saved to PDF so that the table text can be checked with the same pdftotext helper.
            doc.Save(pdf, Aspose.Words.SaveFormat.Pdf);
            string text = PdfText(pdf);
            Assert.Contains("a1 | b1", text);
            Assert.Contains("丙 | 丁", text);
        }
    }
}
