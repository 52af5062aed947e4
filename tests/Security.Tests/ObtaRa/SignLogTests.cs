/*
 * Drives SQLiteDbMgr against the sign-log SQLite database. Each test adds seals, logs or documents
 * under a fresh GUID-based title, content or tag, then reads them back through the Get* queries
 * and their filters. The static constructor seeds the database, and ReportTests also calls
 * SeedDatabase, so seeding is locked and copies the bundled database only when none exists yet.
 * Sealed builds the signing data, NewFile writes a fresh file for each call, and DecryptKey
 * reverses a stored document key so a test can check it against the password.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using iTextSharp.sm2;
using iTextSharp.text.pdf.security;
using ObtaRa;
using ObtaRa.DB;
using ObtaRa.DB.Data;
using Security.Tests.iTextSharpsm2;
using Sign.Data;
using Xunit;

namespace Security.Tests.ObtaRa
{
    public class SignLogTests
    {
        /// <summary>
        /// One certificate shared by every test here; SeedDatabase also uses it as its lock object.
        /// </summary>
        static readonly UsbkeyFac.Base.CertificateBase Key = SigningKeys.NewKey("Log Signer");

        static SignLogTests() => SeedDatabase();

        /// <summary>
        /// GetDbFile seeds the database from beside the program, which the test host is not: seed it
        /// from beside the tests as the program's folder would.
        /// </summary>
        internal static void SeedDatabase()
        {
            // The lock stops two callers from both finding the file absent and both copying it.
            lock (Key)
            {
                string db = FileUtils.GetDbFile(SQLiteDbMgr.DBName);
                // Copies without overwrite, so an existing database is kept and rows from earlier
                // runs stay; the tests tell their own rows apart by unique titles.
                if (!File.Exists(db)) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SQLiteDbMgr.DBName), db);
            }
        }

        /// <summary>
        /// Fails the test with the result's message when the query failed, and otherwise unwraps
        /// the DataTable.
        /// </summary>
        static DataTable Table(ResultData result)
        {
            Assert.True(result.Success, result.Message);
            return (DataTable)result.Data;
        }

        static string NewFile(string suffix = ".pdf")
        {
            // Every call writes the same PDF bytes under a new GUID name. The suffix changes only
            // the extension, so a .ofd or .docx file still holds PDF content.
            string file = Path.Combine(SigningKeys.Dir, Guid.NewGuid().ToString("N") + suffix);
            File.WriteAllBytes(file, SigningKeys.Pdf());
            return file;
        }

        /// <summary>
        /// Reads DocKey as Base64 of a 16-byte IV followed by AES ciphertext. The key is the
        /// SHA-256 of the UTF-8 password, with null treated as empty. Otherwise Aes.Create's
        /// defaults apply, CBC with PKCS7 padding.
        /// </summary>
        static string DecryptKey(string docKey, string password)
        {
            byte[] data = Convert.FromBase64String(docKey);
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""));
                aes.IV = data.Take(16).ToArray();
                using (var d = aes.CreateDecryptor()) return Encoding.UTF8.GetString(d.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        /// <summary>
        /// The seal is valid from a day ago until validDays from now. A negative validDays gives a
        /// seal that has already expired, which SealFiltersNarrowTheRows uses for validFlag 2.
        /// </summary>
        static PdfSignature.SignBaseData Sealed(string sealContent, int validDays = 365) => new PdfSignature.SignBaseData
        {
            SignTime = DateTime.Now, Seal = SigningKeys.SealPicture(), SealSpecificationWidth = 40, SealSpecificationHeight = 40,
            ESealSimpleData = new PdfESealSimpleData
            {
                Id = "ORG-" + sealContent, Content = sealContent, Type = "04", Corp = "测试单位", MakerName = "制章",
                NotBefore = DateTime.Now.AddDays(-1), NotAfter = DateTime.Now.AddDays(validDays)
            }
        };

        [Fact]
        public void SigningIsRecordedWithSealCertificateLogAndDocument()
        {
            string title = "合同" + Guid.NewGuid().ToString("N");
            string content = "章" + Guid.NewGuid().ToString("N");

            // Unlike the calls that pass false as a last argument, this one leaves it out, and the
            // document is then stored: GetDocInfo finds it below with DocEncrypt 11 and a key that
            // opens with "pw".
            var result = SQLiteDbMgr.AddSignLog(Sealed(content), Key, SealSignType.Saddle, NewFile(), title, "盖章后", "张三", "pw");

            Assert.True(result.Success, result.Message);
            // The seal row is found by its content. Its subject and user name come from the Key
            // certificate, and the stamp format is recorded as JPG.
            var seal = Table(SQLiteDbMgr.GetSealInfo(sealConent: content)).Rows.Cast<DataRow>().Single();
            Assert.Equal("CN=Log Signer", seal["SealCertificateSubject"]);
            Assert.Equal("Log Signer", seal["SealUserName"]);
            Assert.Equal("JPG", seal["SealStampFormat"]);
            var log = Table(SQLiteDbMgr.GetLogInfo(docTitle: title)).Rows.Cast<DataRow>().Single();
            // Saddle is recorded under its own label. The log points to the seal by its id and by
            // the certificate serial number.
            Assert.Equal("骑缝章", log["LogSignType"]);
            Assert.Equal(seal["SealId"], log["LogSealId"]);
            Assert.Equal(seal["SealCertificateSN"], log["LogCertNo"]);
            var doc = FileUtils.ConvertTableToList<DocData>(Table(SQLiteDbMgr.GetDocInfo(title: title))).Single();
            Assert.Equal(log["LogDocId"], doc.DocId);
            Assert.Equal("11", doc.DocEncrypt);
            // The decrypted key is the document id and the title joined by "|".
            Assert.Equal(doc.DocId + "|" + title, DecryptKey(doc.DocKey, "pw"));
            // DocPath is stored relative to DBRootPath.
            Assert.True(File.Exists(Path.Combine(SQLiteDbMgr.DBRootPath, doc.DocPath)));
        }

        [Fact]
        public void EachSignTypeAndDocumentOperationHasItsName()
        {
            string title = "类型" + Guid.NewGuid().ToString("N");
            // Each SealSignType value plus AddDocLog types 1 to 4 adds one log row. The nine
            // expected names therefore require the enum to have exactly five members.
            foreach (SealSignType type in Enum.GetValues(typeof(SealSignType)))
                Assert.True(SQLiteDbMgr.AddSignLog(Sealed("c"), Key, type, NewFile(), title, "", "", "", false).Success);
            for (int type = 1; type <= 4; type++)
                Assert.True(SQLiteDbMgr.AddDocLog(type, title, "", "SN" + type, "CN=Op").Success);

            var rows = Table(SQLiteDbMgr.GetLogInfo(docTitle: title)).Rows.Cast<DataRow>();
            var names = rows.Select(r => (string)r["LogSignType"]);
            var deleted = rows.Single(r => (string)r["LogSignType"] == "删除文档");
            Assert.Equal("SN4", deleted["LogCertNo"]);
            Assert.Equal("CN=Op", deleted["LogCertSubject"]);

            Assert.Equal(new[] { "普通盖章", "批量盖章", "骑缝章", "手写签名", "连续签盖", "保存文档", "打印文档", "撤销签章", "删除文档" }.OrderBy(n => n), names.OrderBy(n => n));
            Assert.Empty(Table(SQLiteDbMgr.GetDocInfo(title: title)).Rows);
            // a handwritten signature is recorded as 签名 whatever the seal says
            Assert.Single(Table(SQLiteDbMgr.GetLogInfo(docTitle: title, sealConent: "签名")).Rows);
        }

        [Fact]
        public void DocumentIsBackedUpRekeyedReadAndDeleted()
        {
            string title = "备份" + Guid.NewGuid().ToString("N");
            // The upper-case .PDF suffix is stored lower-cased, and an empty password gives
            // DocEncrypt 10 instead of 11.
            Assert.True(SQLiteDbMgr.AddDocInfo(NewFile(".PDF"), title, "盖章前", "李四", "").Success);
            var doc = FileUtils.ConvertTableToList<DocData>(Table(SQLiteDbMgr.GetDocInfo(title: title))).Single();
            string backup = Path.Combine(SQLiteDbMgr.DBRootPath, doc.DocPath);
            Assert.Equal(SigningKeys.Pdf(), File.ReadAllBytes(backup));
            Assert.Equal(title, doc.DocName);
            Assert.Equal(".pdf", doc.DocSuffix);
            Assert.Equal("10", doc.DocEncrypt);

            // Re-encrypts the key under a new password while the id|title plaintext stays the
            // same.
            Assert.True(SQLiteDbMgr.UpdateDocPassword(doc.DocId, title, "new").Success);
            Assert.Equal(doc.DocId + "|" + title, DecryptKey(SQLiteDbMgr.GetDocDataInfo(doc.DocId).DocKey, "new"));

            // Deleting removes both the row and the backup file.
            Assert.True(SQLiteDbMgr.DeleteDocInfo(doc.DocId).Success);
            Assert.False(File.Exists(backup));
            Assert.Null(SQLiteDbMgr.GetDocDataInfo(doc.DocId));

            // A source path that does not exist gives a failed result whose message names the
            // file; no exception is thrown.
            var missing = SQLiteDbMgr.AddDocInfo(Path.Combine(SigningKeys.Dir, "missing.pdf"), title, "", "", "");
            Assert.False(missing.Success);
            Assert.Contains("missing.pdf", missing.Message);
        }

        [Fact]
        public void DocumentFiltersNarrowTheRows()
        {
            string title = "筛选" + Guid.NewGuid().ToString("N");
            DateTime start = DateTime.Now.AddSeconds(-1);
            SQLiteDbMgr.AddDocInfo(NewFile(".pdf"), title + "-a", "第一", "", "");
            SQLiteDbMgr.AddDocInfo(NewFile(".ofd"), title + "-b", "第二", "", "");
            SQLiteDbMgr.AddDocInfo(NewFile(".docx"), title + "-c", "第二", "", "");
            var all = Table(SQLiteDbMgr.GetDocInfo(title: title));
            Assert.Equal(3, all.Rows.Count);

            // suffix takes a semicolon-separated list, so .pdf and .ofd match two of the three
            // files.
            Assert.Equal(2, Table(SQLiteDbMgr.GetDocInfo(title: title, suffix: ".pdf;.ofd")).Rows.Count);
            Assert.Equal(2, Table(SQLiteDbMgr.GetDocInfo(title: title, memo: "第二")).Rows.Count);
            Assert.Single(Table(SQLiteDbMgr.GetDocInfo(docId: (string)all.Rows[0]["DocId"])).Rows);
            // The window from one second before the inserts to one second after holds all three
            // rows. A window that ends at start holds none.
            Assert.Equal(3, Table(SQLiteDbMgr.GetDocInfo(title: title, timeStart: start, timeEnd: DateTime.Now.AddSeconds(1))).Rows.Count);
            Assert.Empty(Table(SQLiteDbMgr.GetDocInfo(title: title, timeEnd: start)).Rows);
        }

        [Fact]
        public void LogFiltersNarrowTheRows()
        {
            string title = "日志" + Guid.NewGuid().ToString("N");
            DateTime start = DateTime.Now.AddSeconds(-1);
            SQLiteDbMgr.AddSignLog(Sealed("合同章"), Key, SealSignType.Normal, NewFile(), title, "备注一", "王五", "", false);
            SQLiteDbMgr.AddSignLog(Sealed("财务章"), Key, SealSignType.More, NewFile(), title, "备注二", "赵六", "", false);
            var all = Table(SQLiteDbMgr.GetLogInfo(docTitle: title));
            Assert.Equal(2, all.Rows.Count);
            // The id lookups that follow have no title filter, so each id must match exactly one
            // row across the whole database.
            var first = all.Rows[0];

            Assert.Single(Table(SQLiteDbMgr.GetLogInfo(logId: (string)first["LogId"])).Rows);
            Assert.Single(Table(SQLiteDbMgr.GetLogInfo(sealId: (string)first["LogSealId"])).Rows);
            Assert.Single(Table(SQLiteDbMgr.GetLogInfo(docId: (string)first["LogDocId"])).Rows);
            Assert.Single(Table(SQLiteDbMgr.GetLogInfo(docTitle: title, docMemo: "备注二")).Rows);
            // sealConent matches part of the content, so 财务 finds the content that contains it.
            Assert.Single(Table(SQLiteDbMgr.GetLogInfo(docTitle: title, sealConent: "财务")).Rows);
            Assert.Single(Table(SQLiteDbMgr.GetLogInfo(docTitle: title, sealUser: "王五")).Rows);
            // signType filters by the recorded label, here the one for SealSignType.More.
            Assert.Single(Table(SQLiteDbMgr.GetLogInfo(docTitle: title, signType: "批量盖章")).Rows);
            Assert.Equal(2, Table(SQLiteDbMgr.GetLogInfo(docTitle: title, timeStart: start, timeEnd: DateTime.Now.AddSeconds(1))).Rows.Count);
            // A start one second in the future leaves no rows.
            Assert.Empty(Table(SQLiteDbMgr.GetLogInfo(docTitle: title, timeStart: DateTime.Now.AddSeconds(1))).Rows);
        }

        [Fact]
        public void SealFiltersNarrowTheRows()
        {
            // The tag is the document title and also the ending of both seal contents, so the
            // content filter finds exactly this test's two seals.
            string tag = Guid.NewGuid().ToString("N");
            DateTime start = DateTime.Now.AddSeconds(-1);
            SQLiteDbMgr.AddSignLog(Sealed("有效" + tag), Key, SealSignType.Normal, NewFile(), tag, "", "", "", false);
            SQLiteDbMgr.AddSignLog(Sealed("过期" + tag, validDays: -1), Key, SealSignType.Normal, NewFile(), tag, "", "", "", false);
            Assert.Equal(2, Table(SQLiteDbMgr.GetSealInfo(sealConent: tag)).Rows.Count);

            // validFlag 1 keeps the seal whose validity window covers now, and 2 keeps the expired
            // one.
            var valid = Table(SQLiteDbMgr.GetSealInfo(sealConent: tag, validFlag: "1")).Rows.Cast<DataRow>().Single();
            Assert.StartsWith("有效", (string)valid["SealConent"]);
            Assert.StartsWith("过期", (string)Table(SQLiteDbMgr.GetSealInfo(sealConent: tag, validFlag: "2")).Rows.Cast<DataRow>().Single()["SealConent"]);
            Assert.Single(Table(SQLiteDbMgr.GetSealInfo(sealId: (string)valid["SealId"])).Rows);
            // The filters combine: type 04 from Sealed, the user name from the Key certificate's
            // CN, and creation after start all hold for both seals.
            Assert.Equal(2, Table(SQLiteDbMgr.GetSealInfo(sealConent: tag, sealType: "04", sealUser: "Log Signer", timeStart: start)).Rows.Count);
            Assert.Empty(Table(SQLiteDbMgr.GetSealInfo(sealConent: tag, timeEnd: start)).Rows);
        }
    }
}
