/*
 * A temporary PDF named after a time-stamped title is signed to a file by PdfSignature. The title
 * then ties the SQLiteDbMgr calls together: the sign log, document record and document log are
 * added under it, and the log and document queries filter by it. Each ResultData carries Success,
 * Message and, for queries, a DataTable in Data, which Show and Print print.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.sm2;
using ObtaRa;
using ObtaRa.DB;
using Sign.Data;
using UsbkeyFac.Base;

// Signs a small PDF with a software key, records the signing and a document in the sign log,
// prints the recorded seals, logs and documents, deletes the document, and shows that the log
// report stops at its licence.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("SignLogExample <key.p12> <pin>");
            return;
        }
        var key = new CertificateBase(args[0], args[1]);
        // The title includes the time down to the second, so runs in different seconds record and
        // query separate titles.
        string title = "示例合同-" + DateTime.Now.ToString("HHmmss");
        string pdf = Path.Combine(Path.GetTempPath(), title + ".pdf");
        File.WriteAllBytes(pdf, Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj << /Type /Page /MediaBox [0 0 595 842] >> endobj\ntrailer << >>\n%%EOF\n"));
        byte[] seal;
        using (var bmp = new Bitmap(120, 120))
        using (var g = Graphics.FromImage(bmp))
        using (var ms = new MemoryStream())
        {
            g.Clear(Color.White);
            g.DrawEllipse(new Pen(Color.Red, 6), 6, 6, 108, 108);
            bmp.Save(ms, ImageFormat.Png);
            seal = ms.ToArray();
        }
        var info = new PdfSignature.SignBaseData
        {
            UsbkeyType = "SOFT", Reason = "审批通过", SignTime = DateTime.Now, Seal = seal, SealSpecificationWidth = 40, SealSpecificationHeight = 40,
            SealPositions = new List<string> { "300,200,1" },
            ESealSimpleData = new iTextSharp.text.pdf.security.PdfESealSimpleData { Id = "SEAL-001", Content = "示例合同专用章", Type = "04", Corp = "示例单位", MakerName = "示例制章",
                NotBefore = DateTime.Now.AddDays(-1), NotAfter = DateTime.Now.AddYears(1) }
        };
        // This overload takes the PDF's path and returns a path; the AddSignLog call below uses
        // the signed path and the AddDocInfo call the unsigned one.
        string signedPdf = new PdfSignature().SignPdfDocument(pdf, null, key, info);

        Show("AddSignLog", SQLiteDbMgr.AddSignLog(info, key, SealSignType.Normal, signedPdf, title, "盖章后", "张三", ""));
        Show("AddDocInfo", SQLiteDbMgr.AddDocInfo(pdf, title, "盖章前", "张三", "secret"));
        Show("AddDocLog", SQLiteDbMgr.AddDocLog(2, title, "打印"));

        // The content filter gets only part of the seal content set in info, and validFlag asks
        // for seals flagged "1".
        Print("seals (valid)", SQLiteDbMgr.GetSealInfo(sealConent: "示例合同", validFlag: "1"), "SealId", "SealConent", "SealUserName", "SealCertificateSubject", "CertCreateTime");
        Print("logs of " + title, SQLiteDbMgr.GetLogInfo(docTitle: title), "LogTime", "LogDocTitle", "LogSealConent", "LogSignType", "LogOperator");
        var docs = SQLiteDbMgr.GetDocInfo(title: title, suffix: ".pdf");
        Print("documents of " + title, docs, "DocId", "DocName", "DocPath", "DocSize", "DocEncrypt");

        // Data is cast to DataTable, and each row's DocId is deleted one by one.
        foreach (DataRow row in ((DataTable)docs.Data).Rows)
            Show("DeleteDocInfo " + row["DocId"], SQLiteDbMgr.DeleteDocInfo(row["DocId"].ToString()));
        // A fresh query by title counts what the deletions left, so failed deletes show up here as
        // rows.
        Console.WriteLine("documents left: " + ((DataTable)SQLiteDbMgr.GetDocInfo(title: title).Data).Rows.Count);
        Console.WriteLine("database and backups: " + SQLiteDbMgr.DBRootPath);

        // The report gets a new log query for the title and a minute-precision output time; its
        // result is printed as returned.
        Console.WriteLine("log report: " + ReportHelper.OutputLogData(new LogReportData { OutTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), LogData = (DataTable)SQLiteDbMgr.GetLogInfo(docTitle: title).Data }));
    }

    /// <summary>
    /// Message is printed only when Success is false.
    /// </summary>
    static void Show(string what, ResultData result) => Console.WriteLine(what + ": " + (result.Success ? "ok" : "failed, " + result.Message));

    static void Print(string what, ResultData result, params string[] columns)
    {
        Console.WriteLine(what + ":");
        // DateTime cells are shown to the second and other values through ToString, so DBNull
        // prints as empty. A column name missing from the table makes row[c] throw.
        foreach (DataRow row in ((DataTable)result.Data).Rows)
            Console.WriteLine("  " + string.Join(" | ", columns.Select(c => row[c] is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss") : row[c].ToString())));
    }
}
