/*
 * Holds the shared helpers of PdfSignature and its signature verifier. A field name is built from
 * the fixed prefix, the key type, '_', a version label from GetSignLabelVer, a base-36 millisecond
 * time id from GetTimeId and an optional "_S" saddle part. IsMineSign, IsMineSaddleSign and
 * MergeMineSignature parse that pattern and treat names that share their first two '_' parts as
 * one signing act. VerifyPdfDocument reads every signature, or a chosen subset, and checks the
 * signature, timestamp, certificate validity, chain, revocation and GM seal data as VerifySetting
 * asks. It reports one VerifyBaseData per field, cloning the result of a group's first field for
 * the group's extra saddle fields. The byte-array overload verifies through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UsbkeyFac.Base;
using iTextSharp.text.pdf;
using iTextSharp.text;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using UsbkeyFac.Utils;
using System.IO;
using Org.BouncyCastle.Tsp;
using System.Collections;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using ESealASN1Lib;
using UsbkeyFac;
using UsbkeyFac.GM;
using System.Drawing.Imaging;
using System.Drawing;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Utilities.Date;
using System.Security.Policy;

namespace iTextSharp.sm2
{
    /// <summary>
    /// PDF文档签名验证接口
    /// </summary>
    public partial class PdfSignature
    {
        /// <summary>
        /// SignPdfBase uses this as the owner password when it encrypts a final signature; no user
        /// password is set there.
        /// </summary>
        internal static readonly string defaultPassword = "PDF_OWNER_PASSWORD_PLACEHOLDER";
        private static readonly string BeijingSM2CA = "MIIEfQYJKoZIhvcNAQcCoIIEbjCCBGoCAQExADALBgkqhkiG9w0BBwGgggRSMIIClzCCAjygAwIBAgIQdd/IVUqMA6s1z1nouGE7njAMBggqgRzPVQGDdQUAMC4xCzAJBgNVBAYTAkNOMQ4wDAYDVQQKDAVOUkNBQzEPMA0GA1UEAwwGUk9PVENBMB4XDTEzMDExNjExMDczMVoXDTMzMDExMTExMDczMVowRDELMAkGA1UEBhMCQ04xDTALBgNVBAoMBEJKQ0ExDTALBgNVBAsMBEJKQ0ExFzAVBgNVBAMMDkJlaWppbmcgU00yIENBMFkwEwYHKoZIzj0CAQYIKoEcz1UBgi0DQgAEioqqRw0qmjPYUF+6SWgWI1JzDHPGO0iTjSa5m0MuR/QB83yLBknccZ3T1qwdgv27e3qqKMdA3U3ipZkz6qxVk6OCASIwggEeMB8GA1UdIwQYMBaAFEwysZfZMxvEpgXBxuWLYlvwl3ZYMA8GA1UdEwEB/wQFMAMBAf8wgboGA1UdHwSBsjCBrzBBoD+gPaQ7MDkxCzAJBgNVBAYTAkNOMQ4wDAYDVQQKDAVOUkNBQzEMMAoGA1UECwwDQVJMMQwwCgYDVQQDDANhcmwwKqAooCaGJGh0dHA6Ly93d3cucm9vdGNhLmdvdi5jbi9hcmwvYXJsLmNybDA+oDygOoY4bGRhcDovL2xkYXAucm9vdGNhLmdvdi5jbjozODkvQ049YXJsLE9VPUFSTCxPPU5SQ0FDLEM9Q04wDgYDVR0PAQH/BAQDAgEGMB0GA1UdDgQWBBQf5s/Uj8UiKpdKKYoV5xbJkjTEtjAMBggqgRzPVQGDdQUAA0cAMEQCIFiMoH1BR7I3DmlPk5uhui/W2cX6iPAdnXI4LSPUg9T9AiB06XDp+wsPScMBYzRuY5xBC7IiC+nj+ehMDmkLD4mXKjCCAbMwggFXoAMCAQICCGni/sAXCsZ7MAwGCCqBHM9VAYN1BQAwLjELMAkGA1UEBhMCQ04xDjAMBgNVBAoMBU5SQ0FDMQ8wDQYDVQQDDAZST09UQ0EwHhcNMTIwNzE0MDMxMTU5WhcNNDIwNzA3MDMxMTU5WjAuMQswCQYDVQQGEwJDTjEOMAwGA1UECgwFTlJDQUMxDzANBgNVBAMMBlJPT1RDQTBZMBMGByqGSM49AgEGCCqBHM9VAYItA0IABDDwnGuqZoHHIbE39lJwXi/a7aeJ8PorZNSs65m56qNOZVMJMJVivuDiK7RXQKp0U1e0Pb9YbZL+Nk7CLrc3ddujXTBbMB8GA1UdIwQYMBaAFEwysZfZMxvEpgXBxuWLYlvwl3ZYMAwGA1UdEwQFMAMBAf8wCwYDVR0PBAQDAgEGMB0GA1UdDgQWBBRMMrGX2TMbxKYFwcbli2Jb8Jd2WDAMBggqgRzPVQGDdQUAA0gAMEUCIBtW0i3jl6d6AfB+2+d1vgijj5dj5J5lhKv5TIbZ9uR5AiEA2hw4FsVhbZwqwYx9ev1txM5+/1P1Y6OcSKQ6IlYbC8IxAA==";
        /// <summary>
        /// A new name made from a GUID in the system temp folder, for example 32 hex digits
        /// followed by ".pdf". The file itself is not created here.
        /// </summary>
        public string GetPdfTempFilePath()
        {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), GetRandomFileName("pdf"));
        }
        private static string GetRandomFileName(string extension)
        {
            // Leading and trailing dots are trimmed, so ".pdf" and "pdf" give the same suffix, and
            // null gives ".tmp".
            extension = (extension ?? "tmp").Trim(new char[] { '.' });
            return Guid.NewGuid().ToString("N") + "." + extension;
        }

        /// <summary>
        /// 获取电子印章数据内容的签名域版本号
        /// </summary>
        /// <param name="eseal">Base64文本格式的印章数据</param>
        /// <returns>签名域标识</returns>
        public string GetSignLabelVer(string eseal)
        {
            // "V2" is the fallback for null input, bad Base64 and data that is not ASN.1.
            string label = "V2";
            try
            {
                byte[] esealData = Convert.FromBase64String(eseal);
                // Only the outer DER header is checked; the content is not parsed.
                if (IsAsn1Sequence(esealData))
                {
                    return "V4";
                }
                return label;
            }
            catch { return label; }
        }

        // 判断是否为asn数据格式
        private static bool IsAsn1Sequence(byte[] data)
        {
            // At least a tag byte, a length byte and one more byte are required.
            if (data == null || data.Length < 3) return false;
            // The low five bits of the tag must be 16, the SEQUENCE number. The usual 0x30 gives
            // 0x30 & 31 = 0x10.
            if ((data[0] & 31) != Asn1Tags.Sequence) return false;

            int index = 1;
            int lengthOctet = data[index];
            // 0x80, the indefinite-length form, is refused.
            if (lengthOctet < 0 || lengthOctet == 0x80) return false; // not DER or unsupported

            int extraLengthBytes = 0;
            // In the long form, the low seven bits give the number of length bytes. For example,
            // 0x82 means the next two bytes, such as 01 00, give a length of 256.
            if (lengthOctet > 0x7F)
            {
                extraLengthBytes = lengthOctet & 0x7F;
                // More than four length bytes is refused so the value cannot overflow an int.
                if (extraLengthBytes > 4 || data.Length < 2 + extraLengthBytes) return false;

                index++;
                lengthOctet = 0;
                for (int j = 0; j < extraLengthBytes; j++)
                {
                    int next = data[index + j];
                    if (next < 0) return false;
                    lengthOctet = (lengthOctet << 8) + next;
                }
            }

            // The declared length only has to fit in the remaining bytes; trailing data after it
            // is accepted. For example, 30 03 02 01 05 passes because 3 <= 5 - 2.
            if (lengthOctet < 0 || lengthOctet > data.Length - 2 - extraLengthBytes) return false;

            return true;
        }

        /// <summary>
        /// 判断是否为本程序的印章名称
        /// </summary>
        /// <param name="signatureName">印章名称</param>
        /// <returns>true-是，false-否</returns>
        public static bool IsMineSign(string signatureName)
        {
            // Names have the form "RALDATIA<key type>_V<ver>[_S...]", matched case-insensitively.
            // At least one '_' is required so that Split()[1] exists.
            if (string.IsNullOrWhiteSpace(signatureName)) return false;
            string name = signatureName.ToUpper();
            // For example, "raldatiak_v2abc" is accepted, and "RALDATIAK" is not because it has no
            // '_'.
            if (name.StartsWith("RALDATIA") && name.Contains('_') && name.Split('_')[1].ToUpper().StartsWith("V"))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 签名块是否为我们的骑缝章
        /// </summary>
        /// <param name="signatureName"></param>
        /// <returns></returns>
        public static bool IsMineSaddleSign(string signatureName)
        {
            // A saddle (edge-spanning) seal has a third '_' part starting with "S", for example
            // "RALDATIAxx_V2ABC_S_3".
            if (IsMineSign(signatureName))
            {
                // The third part only has to start with 's' or 'S'. Names with only two parts are
                // never saddle seals.
                string[] infos = signatureName.Split('_');
                if (infos.Length > 2)
                {
                    return infos[2].StartsWith("S", StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }
        /// <summary>
        /// 导出某个签名阶段即对应的状态和内容数据
        /// </summary>
        /// <param name="signatureName"></param>
        /// <param name="outPath"></param>
        /// <param name="sourcePath"></param>
        public static void ExportSignatureVersion(string signatureName, string outPath, string sourcePath)
        {
            // Writes out the bytes of the revision that ends with the named signature, which is
            // the document as it was when that signature was made.
            using (PdfReader reader = new PdfReader(sourcePath, null))
            {
                AcroFields acroFields = reader.AcroFields;
                if (acroFields == null)
                {
                    throw new Exception("文档尚未被签名。");
                }
                List<string> signNames = acroFields.GetSignatureNames();

                // Unknown names throw before the output file is created.
                if (!signNames.Contains(signatureName))
                {
                    throw new Exception("不存在名称为[" + signatureName + "]的签名.");
                }
                using (FileStream fs = new FileStream(outPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    using (Stream revision = acroFields.ExtractRevision(signatureName))
                    {
                        byte[] buffer = new byte[4096];
                        int length = 0;
                        while ((length = revision.Read(buffer, 0, 4096)) > 0)
                        {
                            fs.Write(buffer, 0, length);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 导出某个签名阶段即对应的状态和内容数据
        /// </summary>
        /// <param name="fileEofPos">文档位置</param>
        /// <param name="outPath"></param>
        /// <param name="sourcePath"></param>
        public static void ExportSignatureVersion(long fileEofPos, string outPath, string sourcePath)
        {
            // Exports the document as it was up to a given byte position. The position must lie
            // between 1 and the file length.
            if (fileEofPos < 1)
            {
                throw new Exception("修订版文件位置不应小于1.");
            }
            using (PdfReader reader = new PdfReader(sourcePath, null))
            {
                if (fileEofPos > reader.FileLength)
                {
                    throw new Exception("修订版文件位置不应大于文件总长度.");
                }
                using (FileStream fs = new FileStream(outPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    using (Stream revision = reader.AcroFields.ExtractRevision(fileEofPos))
                    {
                        byte[] buffer = new byte[4096];
                        int length = 0;
                        while ((length = revision.Read(buffer, 0, 4096)) > 0)
                        {
                            fs.Write(buffer, 0, length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 清除杂余的印章信息
        /// </summary>
        /// <param name="allSignNames">印章名称集合</param>
        /// <param name="mainSignName">主印章名称</param>
        /// <param name="merged">被合并的印章名称</param>
        /// <returns>有效的印章名称集合</returns>
        public static List<string> MergeMineSignature(List<string> allSignNames, string mainSignName, ref List<string> merged)
        {
            // Names sharing the first two '_' parts ("RALDATIAxx_V2<timeId>") belong to one
            // signing act, because a saddle seal writes one field per page.
            if (allSignNames == null) return new List<string>();
            // Works on a copy so the caller's list is not changed.
            List<string> allSigns = new List<string>();
            allSigns.AddRange(allSignNames);
            // Only own signatures are grouped; other signatures stay in the result untouched.
            var signGroups = (from p in allSigns where IsMineSign(p) group p by string.Join("_", p.Split('_'), 0, 2) into k
                       select new { Key = k.Key, Value = k.ToList() }).ToDictionary(k => k.Key, v => v.Value.ToList());
            // In each group with more than one name, mainSignName is kept if it belongs to the
            // group; otherwise the alphabetically first name is kept. For example, with an empty
            // main name, X_V2A_S_1, X_V2A_S_2 and X_V2A_S_3 keep _1 and drop _2 and _3.
            List<string> subNames = (from k in signGroups
                                         where k.Value.Count > 1
                                         from p in ((!string.IsNullOrWhiteSpace(mainSignName) && k.Value.Contains(mainSignName)) ? k.Value.Where(c => c != mainSignName) : k.Value.OrderBy(v => v).Skip(1))
                                         select p).ToList();
            if (subNames.Count > 0)//清理部分杂余
            {
                allSigns.RemoveAll(cp => subNames.Contains(cp));
            }
            // merged receives the dropped names, and the returned list keeps the original order of
            // the names that remain.
            merged = subNames;
            return allSigns;
        }

        /// <summary>
        /// pdf测量字符串
        /// </summary>
        /// <param name="text">要测量的字符串</param>
        /// <param name="fontSize">字体大小</param>
        /// <param name="descender">字符串下降的距离</param>
        /// <returns>文本占据的宽高</returns>
        public static System.Drawing.SizeF MeasureText(string text, float fontSize, ref float descender)
        {
            // Measures text in the same CJK font that BuildSignAppearance uses for the seal date.
            BaseFont baseFont = BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", false);
            iTextSharp.text.Font txtFont = new iTextSharp.text.Font(baseFont, fontSize, iTextSharp.text.Font.NORMAL);
            PdfLine line = ColumnText.GetTextLine(new Phrase(text, txtFont));
            float width = 0;
            // The width is 20000 minus the line's remaining width, WidthLeft. When no line is
            // produced, the width stays 0.
            if (line != null) width = 20000f - line.WidthLeft;
            descender = line == null ? 0 : Math.Abs(line.Descender);
            // The returned height is the font size itself. The descender is returned separately
            // through the ref parameter, as 0 when there is no line.
            return new System.Drawing.SizeF(width, fontSize);
        }

        /// <summary>
        /// The digit alphabet for base 36: index 0 to 9 are digits and 10 to 35 are letters.
        /// </summary>
        private const string key36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const int key36Len = 36;
        /// <summary>
        /// 生成36进制
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string ToBase36(decimal value)
        {
            // Takes the lowest digit first and prepends it. For example, 1295 gives 35 ('Z'), then
            // (1295 - 35) / 36 = 35 ('Z'), so the result is "ZZ". Zero still gives "0" because of
            // the do-while loop.
            string result = string.Empty;
            do
            {
                decimal remainder = value % key36Len;
                result = key36[(int)remainder] + result;
                // The remainder is subtracted first so that the division is exact in decimal
                // arithmetic.
                value = (value - remainder) / key36Len;
            }
            while (value > 0);

            return result;
        }

        /// <summary>
        /// 反转36进制到decimal。
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static decimal ToDecimal(string value)
        {
            // Reads the digits most significant first. For example, "ZZ" gives 35*36^1 + 35*36^0 =
            // 1295.
            decimal result = 0;
            int index;
            for (var i = 0; i < value.Length; i++)
            {
                index = value.Length - i - 1;
                result += key36.IndexOf(value[i]) * Pow(key36Len, index);
            }
            return result;
        }

        private static decimal Pow(decimal baseNo, decimal x)
        {
            // Repeated multiplication for a non-negative integer exponent; an exponent of 0
            // returns 1.
            decimal baseX = 1;
            while (x > 0)
            {
                baseX *= baseNo;
                x--;
            }
            return baseX;
        }

        /// <summary>
        /// The tick origin shared by GetTimeId and GetTimeIdDate. Both must use the same value for
        /// a time id to convert back to its date.
        /// </summary>
        private const long dateTicks2000 = 630822816000000000L;
        /// <summary>
        /// 获取印章标识，基于2000年起始的毫秒数。
        /// </summary>
        /// <returns>签名标识</returns>
        public static string GetTimeId()
        {
            // The long division by 10000 turns 100 ns ticks into whole milliseconds of local time
            // since the origin. For example, 1295 ms after the origin gives "ZZ".
            return ToBase36((DateTime.Now.Ticks - dateTicks2000) / 10000);
        }
        /// <summary>
        /// 获取印章加盖时间，基于2000年起始的毫秒数。
        /// </summary>
        /// <param name="timeId">签名标识</param>
        /// <returns>签名标识</returns>
        public static DateTime GetTimeIdDate(string timeId)
        {
            decimal ticks = ToDecimal(timeId);

            // Reverses GetTimeId to millisecond precision. The result has
            // DateTimeKind.Unspecified, but GetTimeId used local time.
            return new DateTime((long)ticks * 10000 + dateTicks2000);
        }

        #region 验证pdf文档的签名
        /// <summary>
        /// 验证PDF文档签名结果
        /// </summary>
        /// <param name="pdfFile">pdf文档路径</param>
        /// <param name="process">指示进度验证进度的回调函数，第一个参数表示进度信息，第二个参数为EventArgs.Empty</param>
        /// <param name="vset">验证选项</param>
        /// <returns>验证结果集合</returns>
        public List<VerifyBaseData> VerifyPdfDocument(string pdfFile, EventHandler process, VerifySetting vset)
        {
            // Progress is reported as "step/1000" strings through the sender argument. The first
            // report is 333/1000.
            int total = 1000;
            int step = total / 3;

            // This first report comes before the existence check, so a caller sees progress even
            // when the call then throws.
            process?.Invoke(string.Format("{0}/{1}", step, total), EventArgs.Empty);

            if (!File.Exists(pdfFile))
            {
                throw new FileNotFoundException("pdfFile");
            }
            if (vset == null)
            {
                vset = new VerifySetting();
            }
            string sourcePath = GetPdfTempFilePath();
            List<VerifyBaseData> list = new List<VerifyBaseData>();
            PdfReader reader = null;
            try
            {
                // Verification reads the input file in place. Because sourcePath now equals
                // pdfFile, the finally block does not delete it.
                sourcePath = pdfFile;
                // The partial-read mode loads objects on demand instead of reading the whole file
                // into memory.
                reader = new PdfReader(new RandomAccessFileOrArray(sourcePath, true), null);
                bool isEncrypted = reader.IsEncrypted() || reader.IsMetadataEncrypted();
                AcroFields acroFields = reader.AcroFields;
                if (acroFields == null)
                {
                    // A document without form fields or without signatures returns an empty list
                    // after reporting "1/1".
                    process?.Invoke("1/1", EventArgs.Empty);
                    return list;
                }
                List<string> signNames = acroFields.GetSignatureNames();
                if (signNames == null || signNames.Count == 0)
                {
                    process?.Invoke("1/1", EventArgs.Empty);
                    return list;
                }

                // The certification level of each signature is read once here and used below for
                // the form-filling lock check.
                Dictionary<string, int> dicLevels = acroFields.GetAllCertificationLevel();

                // When names are requested, every one must exist, and only those are verified, in
                // the order the caller gave.
                if (vset.VerifyNames != null && vset.VerifyNames.Count > 0)
                {
                    if (!vset.VerifyNames.All(p => signNames.Contains(p)))
                    {
                        throw new ArgumentException("待验证信息中有不存在的签名名称[" + string.Join("、", vset.VerifyNames.Where(p => !signNames.Contains(p))) + "].");
                    }
                    // A copy is taken so that the RemoveAll below leaves the caller's VerifyNames
                    // unchanged.
                    signNames = vset.VerifyNames.ToList();
                }

                // Own saddle seals write one field per page, so each group is verified once
                // through its alphabetically first name. The other names are filled in after the
                // loop.
                var signGroups = (from p in signNames where IsMineSign(p) group p by string.Join("_", p.Split('_'), 0, 2) into k
                           select new { Key = k.Key, Value = k.ToList() }).ToDictionary(k => k.Key, v => v.Value.ToList());
                List<string> subNames = (from k in signGroups where k.Value.Count > 1 from p in k.Value.OrderBy(v => v).Skip(1) select p).ToList();
                if (subNames.Count > 0)//清理杂余
                {
                    signNames.RemoveAll(cp => subNames.Contains(cp));
                }

                Dictionary<string, string> info = new Dictionary<string, string>();
                // If the info dictionary cannot be read, verification goes on without seal data
                // from it.
                try
                {
                    info = reader.Info;
                }
                catch { }

                // Jumps ahead so that the remaining steps fit one signature each. For example, 3
                // signatures give 1000 - 333 - 3 = 664.
                if (step < total - signNames.Count)
                {
                    step = (total - step - signNames.Count);
                    process?.Invoke(string.Format("{0}/{1}", step, total), EventArgs.Empty);
                }
                foreach (string name in signNames)
                {
                    #region
                    VerifyBaseData data = new VerifyBaseData();
                    data.IsDocumentEncrypted = isEncrypted;
                    data.SignatureName = name;
                    bool isMine = IsMineSign(name);

                    try
                    {
                        // A signature is verified only when VerifySignature is on and it is either
                        // one of ours or third-party checking is enabled.
                        bool doVerify = vset.VerifySignature && (isMine || vset.VerfiyThirdSign);
                        PdfPKCS7 pkcs7 = null;
                        try
                        {
                            // If parsing fails and verification was not asked for, the signature
                            // is skipped and no entry is returned for it.
                            pkcs7 = acroFields.VerifySignature(name, doVerify);
                        }
                        catch (Exception ex)
                        {
                            if (doVerify)
                            {
                                throw ex;
                            }
                            else
                            {
                                continue;
                            }
                        }


                        data.Location = pkcs7.Location;
                        data.Reason = pkcs7.Reason;
                        // The signing date and, later, the timestamp date are reported in local
                        // time.
                        data.SignTime = pkcs7.SignDate.ToLocalTime();
                        // The certificate is null when the signature carries none.
                        data.Certificate = pkcs7.SigningCertificate?.GetEncoded();
                        data.ESealSimpleData = pkcs7.PdfESealSimpleData;

                        // DateTime.MaxValue means the signature has no timestamp.
                        if (!pkcs7.TimeStampDate.Equals(DateTime.MaxValue))
                        {
                            if (pkcs7.TimeStampToken != null)
                            {
                                data.SignTimeTimestamp = pkcs7.TimeStampDate.ToLocalTime();

                                TimeStampToken token = pkcs7.TimeStampToken;
                                // The issuer's first CN is taken from the token's signer ID, and
                                // the TSA name from the token info. The certificate's subject CN
                                // replaces the TSA name below when the certificate is found.
                                data.TimestampIssuer = token.SignerID?.Issuer?.GetValueList(X509Name.CN)[0].ToString();
                                data.TimestampUser = token.TimeStampInfo.Tsa?.ToString();

                                // The timestamp certificate is found by matching issuer and serial
                                // number among the certificates in the token.
                                X509CertStoreSelector certSelect = new X509CertStoreSelector();
                                certSelect.Issuer = token.SignerID.Issuer;
                                certSelect.SerialNumber = token.SignerID.SerialNumber;

                                ICollection tsaCerts = token.GetCertificates("COLLECTION").GetMatches(certSelect);
                                var tsaCertEnum = tsaCerts.GetEnumerator();
                                // Only the first match is used. If none is found,
                                // TimestampCertificate stays null and all timestamp checks below
                                // are skipped.
                                if (tsaCertEnum.MoveNext())
                                {
                                    X509Certificate tsaCert = (X509Certificate)tsaCertEnum.Current;
                                    data.TimestampCertificate = tsaCert.GetEncoded();
                                    data.TimestampUser = tsaCert.SubjectDN.GetValueList(X509Name.CN)[0].ToString();

                                    // The token's own signature is checked against the certificate
                                    // it names, but only when both signature and timestamp checks
                                    // are on.
                                    if (doVerify && vset.VerifyTimestamp)
                                    {
                                        if (isMine || vset.VerfiyThirdSign)
                                        {
                                            try
                                            {
                                                //验证时间戳客户端证书
                                                token.Validate(tsaCert);
                                            }
                                            catch (Exception ex)
                                            {
                                                throw new Exception("时间戳令牌的签名未通过校验，" + ex.Message);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Confirms that the timestamp was issued over this signature's value.
                        if (doVerify && vset.VerifyTimestamp && data.TimestampCertificate != null)
                        {
                            if (isMine || vset.VerfiyThirdSign)
                            {
                                if (!pkcs7.VerifyTimestampImprint())
                                {
                                    throw new InvalidOperationException("时间戳验证未通过.");
                                }
                            }
                        }

                        // The certificate checks run only when the signature carries both the data
                        // and the identifiers needed to verify it. Otherwise the check a few lines
                        // below fails verification with its own message.
                        if (doVerify && pkcs7.IsSupportVerify)
                        {
                            try
                            {
                                // The certificate must have been valid at the signing date, not at
                                // the time of verification.
                                bool isEffective = UsbkeyFac.Common.VerifyTimeIn(pkcs7.SigningCertificate.NotBefore, pkcs7.SigningCertificate.NotAfter, pkcs7.SignDate);
                                if (!isEffective) throw new Exception();
                            }
                            catch
                            {
                                throw new Exception("文档签署时，证书未生效或已过期。");
                            }
                            // The chain is also checked as of the signing date.
                            UsbkeyFac.Common.VerifyCertChain(pkcs7.SigningCertificate.GetEncoded(), UsbkeyFac.Common.ToLocalTime(pkcs7.SignDate));
                            DateTime revokeTime = default(DateTime);
                            // A revoked certificate is accepted only if the signature was made
                            // before the revocation time.
                            if (UsbkeyFac.Common.VerifyCertRevoke(pkcs7.SigningCertificate.GetEncoded(), ref revokeTime))
                            {
                                if (!UsbkeyFac.Common.VerifyTimeIn(pkcs7.SigningCertificate.NotBefore, revokeTime, pkcs7.SignDate))
                                    throw new Exception(string.Format("签章前证书已吊销，吊销时间：{0:yyyy/MM/dd HH:mm:ss}。", UsbkeyFac.Common.ToLocalTime(revokeTime)));
                            }
                            // GM signatures also have their embedded seal verified against the
                            // signer certificate and the seal's time information.
                            if (pkcs7.IsGMSignature)
                            {
                                var gmSignature = Asn1Converter.FromAsn1ESSignature(pkcs7.GMSignatureData);
                                ESealVerify.VerifyESeal(gmSignature.toSign.eseal, gmSignature.cert, gmSignature.toSign.timeInfo);
                            }
                        }
                        // "3" (not checked) is the result when doVerify is false. A verified
                        // signature overwrites it with "1" or "2".
                        data.VerifyResult = "3"; //表示未验证
                        if (doVerify && !pkcs7.IsSupportVerify) throw new Exception("签名证书或杂凑标识不存在");
                        if (doVerify)
                        {
                            // Checks the cryptographic signature over the signed byte ranges.
                            bool signatureValid = pkcs7.Verify();
                            data.VerifyResult = signatureValid ? "1" : "2";
                            if (!signatureValid)
                            {
                                throw new Exception("文档未通过签名验证。");
                            }

                            // Later changes to the document do not fail an ordinary signature; a
                            // note is appended to Location instead.
                            bool isAllCovered = acroFields.SignatureCoversWholeDocumentEx(name);
                            if (!isAllCovered)
                            {
                                data.Location += "(签名保护的修订版未修改，但其后文档被更改.)";
                            }
                            // A form-filling certification forbids later changes, so here any
                            // change after the signature fails verification.
                            if (dicLevels[name] == PdfSignatureAppearance.CERTIFIED_FORM_FILLING)
                            {
                                isAllCovered = acroFields.SignatureCoversWholeDocument(name);
                                if (!isAllCovered)
                                {
                                    throw new Exception("本签名已锁定文档禁止更改,但文档之后有更改.");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure marks the result "2" and appends the message to Reason. For
                        // example, Reason "A" becomes "A；message".
                        data.VerifyResult = "2"; //表示未通过
                        data.Reason = data.Reason + (string.IsNullOrWhiteSpace(data.Reason) ? "" : "；") + ex.Message;
                    }

                    // Seal data is found in two steps: signature name to hash key, then hash key
                    // to the stored value, the layout BuildXmpData writes.
                    if (info != null && info.ContainsKey(name))
                    {
                        string xmpKey = info[name];
                        if (info.ContainsKey(xmpKey))
                        {
                            data.ESealData = info[xmpKey];
                        }
                    }
                    AcroFields.FieldPosition fieldPos = acroFields.GetFieldPosition(name);
                    if (fieldPos != null)
                    {
                        iTextSharp.text.Rectangle rect = fieldPos.position;
                        RectangleF fileRect = new RectangleF(rect.Left, rect.Bottom, rect.Width, rect.Height);
                        // The page number becomes a zero-based index. Without a position,
                        // PageIndex stays 0 and the rectangle stays empty.
                        data.PageIndex = fieldPos.page - 1;
                        data.SignBlockPosition = fileRect;
                    }

                    // A field with an empty rectangle, or with zero width or height, is reported
                    // as invisible.
                    if (data.SignBlockPosition.IsEmpty || data.SignBlockPosition.Width == 0 || data.SignBlockPosition.Height == 0)
                    {
                        data.SignatureVisible = false;
                    }
                    else
                    {
                        // The widget's annotation flags make the field hidden if they include
                        // Hidden, NoView or Invisible.
                        PdfNumber flags = acroFields.GetFieldItem(name).GetWidget(0)?.Get(PdfName.F) as PdfNumber;
                        bool hidden = flags == null ? false : ((((flags.IntValue & PdfAnnotation.FLAGS_HIDDEN) == PdfAnnotation.FLAGS_HIDDEN) || ((flags.IntValue & PdfAnnotation.FLAGS_NOVIEW) == PdfAnnotation.FLAGS_NOVIEW)) || ((flags.IntValue & PdfAnnotation.FLAGS_INVISIBLE) == PdfAnnotation.FLAGS_INVISIBLE));
                        if (!hidden)
                        {
                            // Only when F does not hide the field is the FF entry also checked for
                            // the hidden bit.
                            flags = acroFields.GetFieldItem(name).GetWidget(0)?.Get(PdfName.FF) as PdfNumber;
                            hidden = flags == null ? false : ((flags.IntValue & PdfAnnotation.FLAGS_HIDDEN) == PdfAnnotation.FLAGS_HIDDEN);
                        }
                        data.SignatureVisible = !hidden;
                    }
                    // Byte lengths from this signature's revision to the following revisions.
                    data.RevisionFileLength = acroFields.GetToNextRevisionFileLength(name);
                    list.Add(data);

                    // Each signature advances progress by one, capped at 999 so that 1000 is
                    // reported only at the very end.
                    step++;
                    if (!(step < total)) step = total - 1;
                    process?.Invoke(string.Format("{0}/{1}", step, total), EventArgs.Empty);

                    #endregion
                }

                // Each skipped saddle field gets a copy of its group's result, with its own name
                // and position.
                foreach (string subname in subNames)
                {
                    string sourceName = string.Join("_", subname.Split('_'), 0, 2);
                    // The representative is the first result whose name starts with the same first
                    // two '_' parts. If it was skipped earlier, the field is left out too.
                    var first = list.FirstOrDefault(p => p.SignatureName.StartsWith(sourceName));
                    if (first == null) continue;
                    var subData = first.Clone();
                    subData.SignatureName = subname;

                    var fieldPos = acroFields.GetFieldPosition(subname);
                    // A field without a position gets page 0, which becomes PageIndex -1 and an
                    // empty, invisible rectangle.
                    int page = fieldPos?.page ?? 0;
                    iTextSharp.text.Rectangle rect = fieldPos?.position;
                    if (rect == null) rect = new iTextSharp.text.Rectangle(0f, 0f, 0f, 0f);
                    RectangleF fileRect = new RectangleF(rect.Left, rect.Bottom, rect.Width, rect.Height);

                    subData.PageIndex = page - 1;
                    subData.SignBlockPosition = fileRect;
                    subData.SignatureVisible = !fileRect.IsEmpty;

                    list.Add(subData);
                }
            }
            finally
            {
                // The reader is closed on every path, including when an exception is thrown.
                if (reader != null)
                    reader.Close();
                if (reader != null) reader.Dispose();
                try
                {
                    // The file is deleted only when it differs from the input path, so the input
                    // document is never removed.
                    if (!pdfFile.Equals(sourcePath, StringComparison.OrdinalIgnoreCase))
                        File.Delete(sourcePath);
                }
                catch { }
            }

            // The final report is always 1000/1000.
            step = total;
            process?.Invoke(string.Format("{0}/{1}", step, total), EventArgs.Empty);

            return list;
        }

        /// <summary>
        /// Checks revocation of signCert at the given date, using only the OCSP response and CRLs
        /// embedded in the signature, without online lookups.
        /// </summary>
        private bool CheckRevocation(PdfPKCS7 pkcs7, X509Certificate signCert, X509Certificate issuerCert, DateTime date)
        {
            List<Org.BouncyCastle.Ocsp.BasicOcspResp> ocspList = new List<Org.BouncyCastle.Ocsp.BasicOcspResp>();
            if (pkcs7.Ocsp != null)
                ocspList.Add(pkcs7.Ocsp);
            String url = CertificateUtil.GetCRLURL(signCert);

            OcspVerifier ocspVerifierOfIssuer = new OcspVerifier(null, ocspList);
            // The embedded OCSP response is tried first.
            List<VerificationOK> verifications = ocspVerifierOfIssuer.Verify(signCert, issuerCert, date);
            // The embedded CRLs are consulted only when OCSP produced no verification.
            if (verifications.Count == 0)
            {
                List<X509Crl> crls = new List<X509Crl>();
                if (pkcs7.CRLs != null)
                {
                    foreach (X509Crl crl in pkcs7.CRLs)
                        crls.Add(crl);
                }
                if (crls.Count > 0)
                {
                    CrlVerifier crlVerifier = new CrlVerifier(null, crls);
                    verifications.AddRange(crlVerifier.Verify(signCert, issuerCert, date));
                }
            }
            // The result is true only if some OCSP or CRL verification succeeded.
            if (verifications.Count == 0)
                return false;
            foreach (VerificationOK verification in verifications)
                Console.WriteLine(verification);
            return verifications.Count > 0;
        }

        /// <summary>
        /// p7b数据转换成证书列表
        /// </summary>
        /// <param name="p7bData">注意此处不能在字符串首尾加上开始结束符[-----BEGIN PKCS7-----   -----END PKCS7-----]</param>
        /// <returns>X509证书列表</returns>
        public static X509Certificate[] GetCertificateChain(string p7bData)
        {
            // Expects Base64 DER of a CMS SignedData. PEM header and footer lines would make the
            // Base64 decode fail.
            Org.BouncyCastle.Cms.CmsSignedData chain = new Org.BouncyCastle.Cms.CmsSignedData(new MemoryStream(Convert.FromBase64String(p7bData)));
            Org.BouncyCastle.X509.Store.IX509Store store = chain.GetCertificates("Collection");
            // An empty selector matches every certificate in the bag, in the order the store
            // returns them.
            ICollection certs = store.GetMatches(new Org.BouncyCastle.X509.Store.X509CertStoreSelector());
            X509Certificate[] certArray = new X509Certificate[certs.Count];
            certs.CopyTo(certArray, 0);
            return certArray;
        }

        /// <summary>
        /// 验证PDF文档签名结果
        /// </summary>
        /// <param name="pdfData">pdf文档内存数据</param>
        /// <param name="vset">验证选项</param>
        /// <returns>验证结果集合</returns>
        public List<VerifyBaseData> VerifyPdfDocument(byte[] pdfData, VerifySetting vset)
        {
            if (pdfData == null)
            {
                throw new ArgumentNullException("pdfData");
            }
            // The bytes are written to a temp file so the path-based verifier can read them
            // lazily. The file is deleted afterwards, also when verification throws.
            string sourceFile = GetPdfTempFilePath();
            using (FileStream fs = new FileStream(sourceFile, FileMode.Create, FileAccess.ReadWrite))
            {
                fs.Write(pdfData, 0, pdfData.Length);
            }
            List<VerifyBaseData> list;
            try
            {
                // No progress callback is passed when verifying from bytes.
                list = VerifyPdfDocument(sourceFile, null, vset);
            }
            finally
            {
                try
                {
                    File.Delete(sourceFile);
                }
                catch { }
            }
            return list;
        }
        #endregion

    }
}
