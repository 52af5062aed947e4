/*
 * Stores and queries signing audit records in a SQLite file, opening a new SqlSugar client for
 * each call. AddSignLog is the main write path: it builds seal data from the signing data, calls
 * AddSealData to insert the seal and certificate rows, copies the signed file into a dated backup
 * folder, then inserts a log row and optionally a document row pointing at that copy. AddDocLog
 * and AddDocInfo write single log or document rows, UpdateDocPassword and DeleteDocInfo change
 * document rows, and the Get methods assemble parameterised filters and return DataTables. Each
 * writer reports success, or the exception message, in a ResultData instead of throwing.
 */
using ProcessData = iTextSharp.sm2.PdfSignature.SignBaseData;
using Sign.Common;
using Sign.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using UsbkeyFac.Base;
using SQLiteSugar;
using ObtaRa.DB.Data;

namespace ObtaRa.DB
{
    public class SQLiteDbMgr
    {
        /// <summary>
        /// File name passed to FileUtils.GetDbFile; the folder of the path it returns becomes
        /// DBRootPath, which also holds the Backup folders.
        /// </summary>
        public const string DBName = "SignLogSlt.db";
        private static string DBConn { get; }
        public static string DBRootPath { get; }

        /// <summary>
        /// Resolves the database path once per process; every client from DBContext connects
        /// through DBConn, and relative DocPath values in Log_Doc are resolved against DBRootPath.
        /// </summary>
        static SQLiteDbMgr()
        {
            string dbFile = FileUtils.GetDbFile(DBName);
            DBRootPath = Path.GetDirectoryName(dbFile);
            DBConn = "DataSource=" + dbFile;
        }

        public static string BaseDocKey
        {
            get { return Common.GetAssemblyGuid(); }
        }

        /// <summary>
        /// Returns the first comma-separated part of a distinguished name whose trimmed text starts
        /// with "CN=", untrimmed and with the prefix kept, or an empty string if no part does; for
        /// example "O=Demo, CN=Demo Seal" gives " CN=Demo Seal". A null argument throws.
        /// </summary>
        private static string GetCN(string txt)
        {
            var arr = txt.Split(',');
            foreach (var item in arr)
            {
                if (item.Trim().StartsWith("CN="))
                {
                    return item;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Each call gets its own client, and callers wrap it in using so the connection is
        /// disposed after their work; event logging is off and commands time out after 15 seconds.
        /// </summary>
        private static SqlSugarClient DBContext()
        {
            SqlSugarClient db = new SqlSugarClient(DBConn);
            db.IsEnableLogEvent = false;
            db.CommandTimeOut = 15;
            return db;
        }

        /// <summary>
        /// Inserts one Log_Seal row and one Log_Cert row and returns their keys as "sealId|certSN"
        /// in Data. The seal id is a new time-based id rather than seal.SealId, and the certificate
        /// key is a random 32-digit hex GUID rather than the certificate's serial number. Any
        /// exception, including a null seal or an invalid stamp, yields Success false with the
        /// message.
        /// </summary>
        internal static ResultData AddSealData(ESealData seal, CertificateBase cert)
        {
            var r = new ResultData();
            r.Success = false;
            try
            {
                var sealId = Time.GetNewTimeId();
                var certSN = Guid.NewGuid().ToString("N");
                // Decodes the stamp to raw bytes; a null or malformed SealStamp throws here,
                // before anything is inserted.
                var sealImg = Convert.FromBase64String(seal.SealStamp);
                bool filterTime = false;
                var sealData = new SealData()
                {
                    CreateTime = Time.GetServerOrLocalTime(ref filterTime),
                    OrganizationId = seal.OrganizationId,
                    OrganizationName = seal.OrganizationName,
                    OrganizationUSCC = seal.OrganizationUSCC,
                    SealApproveDepartmenName = seal.SealApproveDepartmenName,
                    SealApproveTime = seal.SealApproveTime,
                    SealConent = seal.SealContent,
                    SealContractTime = seal.SealContractTime,
                    SealId = sealId,
                    SealNotAfter = seal.SealNotAfter,
                    SealNotBefore = seal.SealNotBefore,
                    SealStamp = sealImg,
                    SealStampFormat = seal.SealStampFormat,
                    SealStampSpecificationHeight = seal.SealStampSpecificationHeight,
                    SealStampSpecificationWidth = seal.SealStampSpecificationWidth,
                    SealType = seal.SealType,
                    SealUserName = seal.SealUserName,
                };

                // Linked to the seal row through the shared sealId; issuer and subject are cut
                // down to their CN part by GetCN.
                var certData = new CertData()
                {
                    CreateTime = Time.GetServerOrLocalTime(ref filterTime),
                    SealCertificate = cert.RawData,
                    SealCertificateIssuer = GetCN(cert.Issuer),
                    SealCertificateNotAfter = cert.NotAfter,
                    SealCertificateNotBefore = cert.NotBefore,
                    SealCertificateSN = certSN,
                    SealCertificateSubject = GetCN(cert.Subject),
                    SealCertificateType = cert.CertificateTypeFlag,
                    SealId = sealId
                };

                // The seal row is inserted before the certificate row, both on the same client.
                using (var db = DBContext())
                {
                    db.Insert(sealData, true);
                    db.Insert(certData, true);
                }

                r.Success = true;
                // AddSignLog splits this on '|' to recover both keys.
                r.Data = sealData.SealId + "|" + certData.SealCertificateSN;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = ex.Message;
            }
            return r;
        }

        /// <summary>
        /// Operator
        /// </summary>
        /// <param name="pInfo"></param>
        /// <param name="certificate"></param>
        /// <param name="signType"></param>
        /// <param name="signedFile"></param>
        /// <param name="docTitle"></param>
        /// <param name="docMemo"></param>
        /// <param name="docOperator"></param>
        /// <param name="password"></param>
        /// <param name="saveDocInfo">是否保存Doc信息</param>
        /// <returns></returns>
        public static ResultData AddSignLog(ProcessData pInfo, CertificateBase certificate, SealSignType signType, string signedFile, string docTitle, string docMemo, string docOperator, string password, bool saveDocInfo= true)
        {
            ESealData seal = null;
            try
            {
                // Fields from ESealSimpleData fall back to DateTime.Now when pInfo has none, and a
                // HandWrite signing stores a fixed content label instead of the seal content.
                // SealId here only serves as the fallback key, because AddSealData assigns its
                // own.
                seal = new ESealData()
                {
                    OrganizationId = pInfo.ESealSimpleData?.Id,
                    OrganizationName = pInfo.ESealSimpleData?.Corp,
                    OrganizationUSCC = pInfo.ESealSimpleData?.CorpUscc,
                    SealActivateId = pInfo.ESealSimpleData?.Id,
                    SealApproveDepartmenName = pInfo.ESealSimpleData?.MakerName + "--" + certificate.Device.SerialNumber,
                    SealApproveTime = (pInfo.ESealSimpleData?.MakeTime) ?? DateTime.Now,
                    SealContent = signType == SealSignType.HandWrite ? "签名" : pInfo.ESealSimpleData?.Content,
                    SealContractTime = (pInfo.ESealSimpleData?.MakeTime) ?? DateTime.Now,
                    SealNotAfter = (pInfo.ESealSimpleData?.NotAfter) ?? DateTime.Now,
                    SealNotBefore = (pInfo.ESealSimpleData?.NotBefore) ?? DateTime.Now,
                    SealStampFormat = "JPG",
                    SealStampSpecificationHeight = (int)pInfo.SealSpecificationHeight,
                    SealStampSpecificationWidth = (int)pInfo.SealSpecificationWidth,
                    SealType = pInfo.ESealSimpleData?.Type,
                    SealUserName = certificate.Company,
                    SealId = pInfo.ESealSimpleData?.Id
                };

                // Treats the specification as millimetres and converts it to pixels at 96 per
                // inch; for example a width of 40 gives (int)(40 / 25.4 * 96) = 151 pixels.
                using (var sealImage = ImageHelper.GetShowImage(pInfo.Seal, new System.Drawing.Size()
                {
                    Height = (int)(seal.SealStampSpecificationHeight / 25.4f * 96),
                    Width = (int)(seal.SealStampSpecificationWidth / 25.4f * 96)
                }))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(sealImage))
                    {
                        // Draws a text watermark onto the rendered image before it is encoded, so
                        // the stored stamp is the watermarked image.
                        FileUtils.WaterImageText(graphics, sealImage.Size, 10.5f, 25, 35, "evridor");
                    }
                    // Stored as Base64 because AddSealData decodes it from that form.
                    seal.SealStamp = Convert.ToBase64String(ImageHelper.ImageToBuffer(sealImage));
                }
            }
            catch { }

            var sealResult = AddSealData(seal, certificate);
            // On success this holds "sealId|certSN" from AddSealData.
            var sealKeys = (sealResult.Data ?? "").ToString();

            var r = new ResultData();
            r.Success = false;
            string backupFile = "";
            try
            {
                // The backup name is a new time-based id plus ".bak", placed in one folder per
                // calendar day under DBRootPath.
                var bakFileName = Time.GetNewTimeId() + ".bak";
                if (saveDocInfo)
                {
                    backupFile = Path.Combine(DBRootPath, @"Backup\" + DateTime.Today.ToString("yyyyMMdd"));
                    if (!System.IO.Directory.Exists(backupFile))
                    {
                        System.IO.Directory.CreateDirectory(backupFile);
                    }
                    backupFile = Path.Combine(backupFile, bakFileName);
                    // File.Copy does not overwrite, so an existing file with the same name makes
                    // this step fail with its message.
                    File.Copy(signedFile, backupFile);
                }

                // These values are used unless sealKeys holds exactly two '|'-separated parts, as
                // it does after AddSealData succeeds.
                string sealId = seal?.SealId;
                string certSn = certificate.SerialNumber;
                var sealIdAndCertSn = (sealKeys ?? "").Split('|');
                if (sealIdAndCertSn.Length == 2)
                {
                    sealId = sealIdAndCertSn[0];
                    certSn = sealIdAndCertSn[1];
                }

                var logId = Guid.NewGuid().ToString("N");
                var docId = Guid.NewGuid().ToString("N");


                string typeName = "";

                // Maps the sign type to the Chinese label stored in LogSignType; any other value
                // leaves the label empty.
                switch (signType)
                {
                    case SealSignType.Normal:
                        typeName = "普通盖章";
                        break;
                    case SealSignType.More:
                        typeName = "批量盖章";
                        break;
                    case SealSignType.Saddle:
                        typeName = "骑缝章";
                        break;
                    case SealSignType.HandWrite:
                        typeName = "手写签名";
                        break;
                    case SealSignType.MoreExpand:
                        typeName = "连续签盖";
                        break;
                }

                bool filterTime = false;
                // LogTime is the signing time taken from pInfo, while CreateTime is when the row
                // is written. seal must be non-null here; otherwise this throws and the catch
                // removes the backup.
                var logData = new LogData()
                {
                    CreateTime = Time.GetServerOrLocalTime(ref filterTime),
                    LogCertNo = certSn,
                    LogCertSubject = GetCN(certificate.Subject),
                    LogDocId = docId,
                    LogDocMemo = docMemo,
                    LogDocTitle = docTitle,
                    LogId = logId,
                    LogTime = pInfo.SignTime,
                    LogSealConent = seal.SealContent,
                    LogSealId = sealId,
                    LogSealUser = seal.SealUserName,
                    LogOperator = docOperator,
                    LogSignType = typeName,
                };

                using (var db = DBContext())
                {
                    // The log row goes in first; LogDocId has a matching Log_Doc row only when
                    // saveDocInfo is true.
                    db.Insert(logData, true);
                    if (saveDocInfo)
                    {
                        // DocPath is relative to DBRootPath and names the same file as backupFile,
                        // so DeleteDocInfo finds it by combining the two. DocEncrypt is "10" with
                        // no password and "11" otherwise, and DocKey is built the same way
                        // UpdateDocPassword rebuilds it.
                        var docData = new DocData()
                        {
                            CreateTime = Time.GetServerOrLocalTime(ref filterTime),
                            DocId = docId,
                            DocMemo = docMemo,
                            DocTitle = docTitle,
                            DocName = "已签章文档",
                            DocPath = Path.Combine(@"Backup\" + DateTime.Today.ToString("yyyyMMdd"), bakFileName),
                            DocSuffix = Path.GetExtension(signedFile),
                            DocSize = new FileInfo(backupFile).Length,
                            DocEncrypt = string.IsNullOrEmpty(password) ? "10" : "11",
                            DocOperator = docOperator,
                            DocKey = Convert.ToBase64String(SymmetricEncrypyHelper.AesEncrypt(Encoding.UTF8.GetBytes(docId + "|" + docTitle), password, true))
                        };
                        db.Insert(docData, true);
                    }
                }

                r.Success = true;
            }
            catch (Exception ex)
            {
                // Deletes the backup copy so a failed record leaves no stray file; errors from the
                // delete are ignored so that the original exception message is the one reported.
                try
                {
                    if (File.Exists(backupFile))
                        File.Delete(backupFile);
                }
                catch { }
                r.Success = false;
                r.Message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Operator 操作文档的日志;1-保存文档,2-打印文档,3-撤销签章,4-删除文档
        /// </summary>
        /// <param name="type"></param>
        /// <param name="docTitle"></param>
        /// <param name="docMemo"></param>
        /// <returns></returns>
        public static ResultData AddDocLog(int type, string docTitle, string docMemo,string certNo="",string certSubject="")
        {
            var r = new ResultData();
            r.Success = false;
            string backupFile = "";
            try
            {
                var docId = Guid.NewGuid().ToString("N");
                string typeName = "";

                switch (type)
                {
                    case 1:
                        typeName = "保存文档";
                        break;
                    case 2:
                        typeName = "打印文档";
                        break;
                    case 3:
                        typeName = "撤销签章";
                        break;
                    case 4:
                        typeName = "删除文档";
                        break;
                }

                bool filterTime = false;
                var logData = new LogData()
                {
                    CreateTime = Time.GetServerOrLocalTime(ref filterTime),
                    LogCertNo = certNo,
                    LogCertSubject = certSubject,
                    LogDocId = docId,
                    LogDocMemo = docMemo,
                    LogDocTitle = docTitle,
                    LogId = docId,
                    LogSealConent = "",
                    LogSealId = "",
                    LogSealUser = "",
                    LogOperator = "",
                    LogSignType = typeName,
                };

                using (var db = DBContext())
                {
                    db.Insert(logData, true);
                }

                r.Success = true;
            }
            catch (Exception ex)
            {
                try
                {
                    if (File.Exists(backupFile))
                        File.Delete(backupFile);
                }
                catch { }
                r.Success = false;
                r.Message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// 添加文档信息
        /// </summary>
        /// <param name="file"></param>
        /// <param name="docTitle"></param>
        /// <param name="docMemo"></param>
        /// <param name="docOperator"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static ResultData AddDocInfo(string file, string docTitle, string docMemo, string docOperator, string password)
        {
            var r = new ResultData();
            r.Success = false;
            string backupFile = "";
            try
            {
                var docId = Guid.NewGuid().ToString("N");
                var bakFileName = Time.GetNewTimeId() + ".bak";
                backupFile = Path.Combine(DBRootPath, @"Backup\" + DateTime.Today.ToString("yyyyMMdd"));
                if (!System.IO.Directory.Exists(backupFile))
                {
                    System.IO.Directory.CreateDirectory(backupFile);
                }
                backupFile = Path.Combine(backupFile, bakFileName);

                // The copy has to exist before the row is built, because DocSize is read from the
                // copy.
                File.Copy(file, backupFile);

                bool filterTime = false;
                var docData = new DocData()
                {
                    CreateTime = Time.GetServerOrLocalTime(ref filterTime),
                    DocId = docId,
                    DocMemo = docMemo,
                    DocTitle = docTitle,
                    DocName = Path.GetFileNameWithoutExtension(file),
                    DocPath = Path.Combine(@"Backup\" + DateTime.Today.ToString("yyyyMMdd"), bakFileName),
                    DocSuffix = Path.GetExtension(file).ToLower(),
                    DocSize = new FileInfo(backupFile).Length,
                    DocEncrypt = string.IsNullOrEmpty(password) ? "10" : "11",
                    DocOperator = docOperator,
                    DocKey = Convert.ToBase64String(SymmetricEncrypyHelper.AesEncrypt(Encoding.UTF8.GetBytes(docId + "|" + docTitle), password, true))
                };
                // When the memo contains "盖章前", the title replaces the file name as DocName; a
                // null docMemo throws here and is handled like any other failure.
                if (docMemo.Contains("盖章前"))
                {
                    docData.DocName = docTitle;
                }

                using (var db = DBContext())
                {
                    db.Insert(docData, true);
                }

                r.Success = true;
            }
            catch (Exception ex)
            {
                try
                {
                    if (File.Exists(backupFile))
                        File.Delete(backupFile);
                }
                catch { }
                r.Success = false;
                r.Message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// 更新文档密码（key）
        /// </summary>
        /// <param name="docId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static ResultData UpdateDocPassword(string docId, string docTitle, string password)
        {
            var r = new ResultData();
            r.Success = false;

            try
            {
                var docKey = Convert.ToBase64String(SymmetricEncrypyHelper.AesEncrypt(Encoding.UTF8.GetBytes(docId + "|" + docTitle), password, true));
                using (var db = DBContext())
                {
                    db.Update<DocData>(new { DocKey = docKey }, (c) => c.DocId == docId);
                }

                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// 删除文档
        /// </summary>
        /// <param name="docId"></param>
        /// <returns></returns>
        public static ResultData DeleteDocInfo(string docId)
        {
            var r = new ResultData();
            r.Success = false;

            try
            {
                using (var db = DBContext())
                {
                    var info = db.Queryable<DocData>().InSingle(docId);
                    if (info != null && !string.IsNullOrWhiteSpace(info.DocPath))
                    {
                        try
                        {
                            var filePath = Path.Combine(DBRootPath, info.DocPath);
                            if (System.IO.File.Exists(filePath))
                            {
                                System.IO.File.Delete(filePath);
                            }
                        }
                        catch { }
                    }
                    db.Delete<DocData, string>(new string[] { docId });
                }

                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = ex.Message;
            }

            return r;
        }


        /// <summary>
        /// 获取文档信息
        /// </summary>
        /// <param name="docId"></param>
        /// <returns></returns>
        public static DocData GetDocDataInfo(string docId)
        {
            using (var db = DBContext())
            {
                return db.Queryable<DocData>().Where(c => c.DocId == docId).SingleOrDefault();
            }
        }

        /// <summary>
        /// 获取文档信息
        /// </summary>
        /// <param name="docId"></param>
        /// <returns></returns>
        public static ResultData GetDocInfo(string docId = "", string title = "", string memo = "", string suffix = "", DateTime? timeStart = null, DateTime? timeEnd = null)
        {
            var r = new ResultData();
            r.Success = false;

            try
            {
                using (var db = DBContext())
                {
                    var sq = db.Sqlable().From<DocData>("d");
                    Dictionary<string, object> dp = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(docId))
                    {
                        sq = sq.Where("d.DocId=@DocId");
                        dp.Add("DocId", docId);
                    }

                    if (!string.IsNullOrEmpty(title))
                    {
                        // Title and memo match as substrings: "abc" becomes the pattern "%abc%".
                        sq = sq.Where("d.DocTitle like @DocTitle");
                        dp.Add("DocTitle", "%" + title + "%");
                    }

                    if (!string.IsNullOrEmpty(memo))
                    {
                        sq = sq.Where("d.DocMemo like @DocMemo");
                        dp.Add("DocMemo", "%" + memo + "%");
                    }

                    if (!string.IsNullOrEmpty(suffix))
                    {
                        // suffix is a ';'-separated list: ".pdf;.ofd" yields parameters
                        // @DocSuffix0 and @DocSuffix1 and the condition d.DocSuffix In
                        // (@DocSuffix0,@DocSuffix1). Matching is exact, and AddDocInfo stores
                        // suffixes in lower case.
                        var fileSplit = suffix.Split(';');
                        var names = new List<string>();
                        for (int i = 0; i < fileSplit.Length; i++)
                        {
                            names.Add("@DocSuffix" + i);
                            dp.Add("DocSuffix" + i, fileSplit[i]);
                        }
                        sq = sq.Where("d.DocSuffix In (" + string.Join(",", names) + ") ");
                    }

                    // Both time bounds are inclusive and compare against the row's CreateTime.
                    if (timeStart.HasValue)
                    {
                        sq = sq.Where("d.CreateTime >= @timeStart");
                        dp.Add("timeStart", timeStart.Value);
                    }
                    if (timeEnd.HasValue)
                    {
                        sq = sq.Where("d.CreateTime <= @timeEnd");
                        dp.Add("timeEnd", timeEnd.Value);
                    }

                    sq.OrderBy = " order by d.CreateTime";
                    var dt = sq.SelectToDataTable("*", dp);

                    r.Data = dt;
                }

                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// 获取日志
        /// </summary>
        /// <param name="logId"></param>
        /// <param name="sealId"></param>
        /// <param name="docId"></param>
        /// <param name="docTitle"></param>
        /// <param name="docMemo"></param>
        /// <param name="sealConent"></param>
        /// <param name="sealUser"></param>
        /// <param name="timeStart"></param>
        /// <param name="timeEnd"></param>
        /// <param name="signType"></param>
        /// <returns></returns>
        public static ResultData GetLogInfo(string logId = "", string sealId = "", string docId = "", string docTitle = "", string docMemo = "", string sealConent = "", string sealUser = "", DateTime? timeStart = null, DateTime? timeEnd = null, string signType = "")
        {
            var r = new ResultData();
            r.Success = false;

            try
            {
                using (var db = DBContext())
                {
                    var sq = db.Sqlable().From<LogData>("d");
                    Dictionary<string, object> dp = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(logId))
                    {
                        sq.Where("d.LogId = @LogId");
                        dp.Add("LogId", logId);
                    }

                    if (!string.IsNullOrEmpty(sealId))
                    {
                        sq.Where("d.LogSealId = @LogSealId");
                        dp.Add("LogSealId", sealId);
                    }
                    if (!string.IsNullOrEmpty(docId))
                    {
                        sq.Where("d.LogDocId = @LogDocId");
                        dp.Add("LogDocId", docId);
                    }
                    if (!string.IsNullOrEmpty(docTitle))
                    {
                        sq.Where("d.LogDocTitle Like @LogDocTitle");
                        dp.Add("LogDocTitle", "%" + docTitle + "%");
                    }
                    if (!string.IsNullOrEmpty(docMemo))
                    {
                        sq.Where("d.LogDocMemo Like @LogDocMemo");
                        dp.Add("LogDocMemo", "%" + docMemo + "%");
                    }
                    if (!string.IsNullOrEmpty(sealConent))
                    {
                        sq.Where("d.LogSealConent Like @LogSealConent");
                        dp.Add("LogSealConent", "%" + sealConent + "%");
                    }
                    if (!string.IsNullOrEmpty(sealUser))
                    {
                        sq.Where("d.LogOperator Like @LogOperator");
                        dp.Add("LogOperator", "%" + sealUser + "%");
                    }

                    if (!string.IsNullOrEmpty(signType))
                    {
                        sq.Where("d.LogSignType = @LogSignType");
                        dp.Add("LogSignType", signType);
                    }

                    if (timeStart.HasValue)
                    {
                        sq = sq.Where("d.CreateTime >= @timeStart");
                        dp.Add("timeStart", timeStart.Value);
                    }
                    if (timeEnd.HasValue)
                    {
                        sq = sq.Where("d.CreateTime <= @timeEnd");
                        dp.Add("timeEnd", timeEnd.Value);
                    }

                    sq.OrderBy = " order by d.CreateTime";
                    var dt = sq.SelectToDataTable("*", dp);

                    r.Data = dt;
                }

                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Queries View_SealInfo, the combined seal and certificate columns, using the same filter
        /// pattern and ordering by SealId ascending.
        /// </summary>
        public static ResultData GetSealInfo(string sealId = "", string sealType = "", string sealConent = "", string sealUser = "", string validFlag = "", DateTime? timeStart = null, DateTime? timeEnd = null)
        {
            var r = new ResultData();
            r.Success = false;

            try
            {
                using (var db = DBContext())
                {
                    var sq = db.Sqlable().From<View_SealInfo>("d");
                    Dictionary<string, object> dp = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(sealId))
                    {
                        sq = sq.Where("d.SealId = @SealId");
                        dp.Add("SealId", sealId);
                    }

                    if (!string.IsNullOrEmpty(sealType))
                    {
                        sq = sq.Where("d.SealType Like @SealType ");
                        dp.Add("SealType", "%" + sealType + "%");
                    }

                    if (!string.IsNullOrEmpty(sealConent))
                    {
                        sq = sq.Where("d.SealConent Like @SealConent ");
                        dp.Add("SealConent", "%" + sealConent + "%");
                    }
                    if (!string.IsNullOrEmpty(sealUser))
                    {
                        sq = sq.Where("d.SealUserName Like @SealUserName ");
                        dp.Add("SealUserName", "%" + sealUser + "%");
                    }

                    // validFlag "1" keeps seals whose validity window contains the current time,
                    // "2" keeps seals that have already expired, and any other value adds no
                    // condition.
                    if (!string.IsNullOrEmpty(validFlag))
                    {
                        if (validFlag == "1")
                        {
                            sq = sq.Where("d.SealNotBefore <= @SealNotBefore ");
                            dp.Add("SealNotBefore", DateTime.Now);
                            sq = sq.Where("d.SealNotAfter >= @SealNotAfter ");
                            dp.Add("SealNotAfter", DateTime.Now);
                        }
                        else if (validFlag == "2")
                        {
                            sq = sq.Where("d.SealNotAfter < @SealNotAfter ");
                            dp.Add("SealNotAfter", DateTime.Now);
                        }
                    }

                    // These time bounds filter on CreateTime, the seal row's creation time, and
                    // both are inclusive.
                    if (timeStart.HasValue)
                    {
                        sq = sq.Where("d.CreateTime >= @timeStart");
                        dp.Add("timeStart", timeStart.Value);
                    }
                    if (timeEnd.HasValue)
                    {
                        sq = sq.Where("d.CreateTime <= @timeEnd");
                        dp.Add("timeEnd", timeEnd.Value);
                    }
                    sq.OrderBy = " order by d.SealId asc";
                    var dt = sq.SelectToDataTable("*", dp);

                    r.Data = dt;
                }

                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = ex.Message;
            }

            return r;
        }
    }
}
