/*
 * Provides document-level operations for PdfSignature: stamping images onto pages, testing for and
 * adding password protection, recording seal data in the document information dictionary, and
 * removing signatures. Each public method opens a PdfReader, passing an ASCII-encoded password
 * when one is given, does its work through a PdfStamper, and returns either a byte array or a path
 * from GetPdfTempFilePath that the caller then owns. Signature removal first runs
 * CheckPDFPermissions. It then uses MergeMineSignature and IsMineSaddleSign, so its saddle and
 * blank-field cleanup matches names in the pattern built by BuildSignAppearance and
 * AddSignatureAppearance.
 */
using iTextSharp.text.io;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UsbkeyFac;
using UsbkeyFac.Base;
using UsbkeyFac.Utils;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Functions;
using Org.BouncyCastle.Utilities;
using System.Drawing;
using System.Drawing.Imaging;

namespace iTextSharp.sm2 {
    public partial class PdfSignature {
        /// <summary>
        /// 将印章数据以摘要为键写入文档信息字典
        /// </summary>
        /// <param name="reader">pdf阅读器</param>
        /// <param name="stamper">pdf写入器</param>
        /// <param name="xmpKey">信息键</param>
        /// <param name="xmpValue">信息值</param>
        private void BuildXmpData(PdfReader reader, PdfStamper stamper, string xmpKey, string xmpValue) {
            // A null or blank value writes nothing, so no key pair is created for it.
            if (string.IsNullOrWhiteSpace(xmpValue))
                return;
            // The MD5 digest of the UTF-8 value becomes a 32-character uppercase hex key once the
            // dashes that BitConverter inserts are removed. Identical seal data therefore always
            // maps to the same key and is stored once.
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(xmpValue));
            string hashKey = BitConverter.ToString(hash).Replace("-", "");
            Dictionary<string, string> info = reader.Info;
            // Each xmpKey may be written only once. A key that is already in the info dictionary
            // throws, and nothing is added.
            if (info.ContainsKey(xmpKey)) {
                throw new KeyException("已存在的xmpKey.");
            }
            Dictionary<string, string> moreInfo = new Dictionary<string, string>();
            // When the same value was stored earlier under its hash, only the pointer xmpKey ->
            // hashKey is added. VerifyPdfDocument follows the same two steps: name to hash, then
            // hash to data.
            if (info.ContainsKey(hashKey)) {
                moreInfo.Add(xmpKey, hashKey);
            } else {
                moreInfo.Add(hashKey, xmpValue);
                moreInfo.Add(xmpKey, hashKey);
            }
            // The entries are merged into the info dictionary when the stamper writes the
            // document.
            stamper.MoreInfo = moreInfo;
        }

        #region 将图片加入PDF的指定位置,返回PDF的内存流。
        /// <summary>
        /// 将图片加入PDF的指定位置,返回PDF的内存流。(目前不支持以数字签名的形式加入，签名后再加图片将破坏数字签名文件。)
        /// </summary>
        /// <param name="pdfData">PDF文档内存</param>
        /// <param name="pdfPassword">访问文档的密码</param>
        /// <param name="position">图片放置到的位置：[["x,y,pageNumber"]] 规则：左下角为原点﹐正北为 Y 轴，横向为 X 轴</param>
        /// <param name="image">图片数据(png或bmp或jpg或gif等)</param>
        /// <param name="widthPhysical">图片的物理宽度，即，图片在PDF中显示的精确值稍宽，毫米单位。</param>
        /// <param name="heightPhysical">图片的物理高度，即，图片在PDF中显示的精确值稍高，毫米单位。</param>
        /// <param name="insertUnderText">将图片插入到PDF文件的文本下的数据内容。</param>
        /// <returns>带图片的PDF文档内存数据</returns>
        public byte[] AddImageToPdf(Byte[] pdfData, string pdfPassword, string[] position, byte[] image, int widthPhysical, int heightPhysical, bool insertUnderText) {
            // Null data or image and non-positive sizes are rejected before the document is
            // opened.
            if (pdfData == null) 
                throw new ArgumentNullException("pdfData");
            if (image == null) 
                throw new ArgumentNullException("image");
            if (widthPhysical <= 0 || heightPhysical <= 0) 
                throw new ArgumentException("图片物理宽高(毫米)错误。");
            byte[] result = null;
            byte[] pswd = null;
            // An empty or null password leaves pswd null, so the reader opens the document without
            // one.
            if (!string.IsNullOrEmpty(pdfPassword)) {
                pswd = System.Text.Encoding.ASCII.GetBytes(pdfPassword);
            }
            using (PdfReader reader = new PdfReader(pdfData, pswd)) {
                using (MemoryStream outputStream = new MemoryStream()) {
                    AddImageBase(reader, outputStream, position, image, widthPhysical, heightPhysical, insertUnderText);
                    // AddImageBase closes its stamper before returning, so the stream already
                    // holds the complete document when it is copied out.
                    result = outputStream.ToArray();
                    outputStream.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// 将图片加入PDF的指定位置,返回PDF文档在临时目录中的文件路径。(目前不支持以数字签名的形式加入，签名后再加图片将破坏数字签名文件。)
        /// </summary>
        /// <param name="pdfFile">PDF文档路径</param>
        /// <param name="pdfPassword">访问文档的密码</param>
        /// <param name="position">图片放置到的位置：[["x,y,pageNumber"]] 规则：左下角为原点﹐正北为 Y 轴，横向为 X 轴</param>
        /// <param name="image">图片数据(png或bmp或jpg或gif等)</param>
        /// <param name="widthPhysical">图片的物理宽度，即，图片在PDF中显示的精确值稍宽，毫米单位。</param>
        /// <param name="heightPhysical">图片的物理高度，即，图片在PDF中显示的精确值稍高，毫米单位。</param>
        /// <param name="insertUnderText">将图片插入到PDF文件的文本下的数据内容。</param>
        /// <returns>带图片的PDF文档路径</returns>
        public string AddImageToPdf(string pdfFile, string pdfPassword, string[] position, byte[] image, int widthPhysical, int heightPhysical, bool insertUnderText) {
            // Same flow as the byte overload, except that the result goes to a new temporary file.
            if (!File.Exists(pdfFile)) 
                throw new FileNotFoundException("pdfFile");
            if (image == null) 
                throw new ArgumentNullException("image");
            if (widthPhysical <= 0 || heightPhysical <= 0) 
                throw new ArgumentException("图片物理宽高(毫米)错误。");
            byte[] pswd = null;
            if (!string.IsNullOrEmpty(pdfPassword)) {
                pswd = System.Text.Encoding.ASCII.GetBytes(pdfPassword);
            }
            using (PdfReader reader = new PdfReader(pdfFile, pswd)) {
                // The caller receives this path and is responsible for the file afterwards.
                string outputFile = GetPdfTempFilePath();
                using (FileStream outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.ReadWrite)) {
                    AddImageBase(reader, outputStream, position, image, widthPhysical, heightPhysical, insertUnderText);
                    outputStream.Close();
                }
                return outputFile;
            }
        }
        /// <summary>
        /// Places one copy of the image at each "x,y,page" entry, on the page's under-content or
        /// over-content layer.
        /// </summary>
        private void AddImageBase(PdfReader reader, Stream outStream, string[] position, byte[] image, int widthPhysical, int heightPhysical, bool insertUnderText) {
            using (PdfStamper stamper = new PdfStamper(reader, outStream)) {
                // Converts millimetres to PDF points (72 per inch, 25.4 mm per inch). For example,
                // 40 mm gives 40 / 25.4 * 72 ≈ 113.39, which rounds to 113 pt.
                int sealWidth = (int)Math.Round(widthPhysical / 25.4f * 72);
                int sealHeight = (int)Math.Round(heightPhysical / 25.4f * 72);

                // A null position array throws on enumeration. Each entry must split into exactly
                // three parts, and the parts are parsed with float.Parse and int.Parse under the
                // current culture.
                foreach (string pos in position) {
                    string[] posArray = pos.Split(',');
                    if (posArray.Length != 3) {
                        throw new ArgumentException("position项的数据格式应为[x,y,pageNumber]。");
                    }
                    float posX = float.Parse(posArray[0]);
                    float posY = float.Parse(posArray[1]);
                    PdfContentByte cb;
                    // Under-content is drawn beneath the page's existing text; over-content is
                    // drawn on top of it.
                    if (insertUnderText) {
                        cb = stamper.GetUnderContent(int.Parse(posArray[2]));
                    } else {
                        cb = stamper.GetOverContent(int.Parse(posArray[2]));
                    }
                    // A fresh Image instance is created for each position so that each copy can
                    // have its own absolute position.
                    iTextSharp.text.Image sealImage = iTextSharp.text.Image.GetInstance(image);
                    sealImage.SetAbsolutePosition(posX, posY);
                    // ScaleToFit keeps the aspect ratio, so the image fills at most the
                    // width-by-height box.
                    sealImage.ScaleToFit(sealWidth, sealHeight);

                    cb.AddImage(sealImage);
                }
                // Closing the stamper writes the modified document to outStream.
                stamper.Close();
            }
        }
        #endregion

        #region 判断文档是否具有密码限制
        /// <summary>
        /// 判断文档是否具有密码限制
        /// </summary>
        /// <param name="pdfData">被判断的文档内存</param>
        /// <returns></returns>
        public bool IsDocumentEncrypted(Byte[] pdfData) {
            // The document is opened without a password. Any encryption, including metadata-only
            // encryption, counts as restricted.
            try {
                using (PdfReader reader = new PdfReader(pdfData)) {
                    return reader.IsEncrypted() || reader.IsMetadataEncrypted();
                }
            } catch (iTextSharp.text.exceptions.BadPasswordException) {
                return true;
            }
        }

        /// <summary>
        /// 判断文档是否具有密码限制
        /// </summary>
        /// <param name="pdfFile">被判断的文档路径</param>
        /// <returns></returns>
        public bool IsDocumentEncrypted(string pdfFile) {
            try {
                using (PdfReader reader = new PdfReader(pdfFile)) {
                    return reader.IsEncrypted() || reader.IsMetadataEncrypted();
                }
            } catch (iTextSharp.text.exceptions.BadPasswordException) {
                return true;
            }
        }
        #endregion

        #region 对pdf文档增加密码(暂无用)
        /// <summary>
        /// 对pdf文档增加密码
        /// </summary>
        /// <param name="pdfData">pdf文档的内存数据</param>
        /// <param name="password">要增加的密码</param>
        /// <returns>加密后pdf文档的内存数据</returns>
        public byte[] EncryptionPdf(Byte[] pdfData, string password) {
            // Rewrites the whole document with encryption. The stamper must be disposed before
            // ToArray so that the output is complete.
            using (PdfReader reader = new PdfReader(pdfData)) {
                using (MemoryStream ms = new MemoryStream()) {
                    using (PdfStamper stamper = new PdfStamper(reader, ms)) {
                        // The same UTF-8 password is used as both user and owner password. Only
                        // printing is allowed, and AES-128 is used.
                        stamper.Writer.SetEncryption(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(password), PdfWriter.ALLOW_PRINTING, PdfWriter.ENCRYPTION_AES_128);
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// 对pdf文档增加密码
        /// </summary>
        /// <param name="pdfFile">pdf文档路径</param>
        /// <param name="password">要增加的密码</param>
        /// <returns>加密后pdf文档路径</returns>
        public string EncryptionPdf(string pdfFile, string password) {
            using (PdfReader reader = new PdfReader(pdfFile)) {
                string outputFile = GetPdfTempFilePath();
                using (FileStream fsout = new FileStream(outputFile, FileMode.Create, FileAccess.ReadWrite)) {
                    using (PdfStamper stamper = new PdfStamper(reader, fsout)) {
                        stamper.Writer.SetEncryption(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(password), PdfWriter.ALLOW_PRINTING, PdfWriter.ENCRYPTION_AES_128);
                    }
                }
                return outputFile;
            }
        }
        #endregion

        #region 撤销合同pdf文档中指定人员的数字签名信息。
        /// <summary>
        /// 撤销合同pdf文档中指定人员的数字签名信息。
        /// </summary>
        /// <param name="pdfFile">合同文档</param>
        /// <param name="signFieldName">撤销签章块名称</param>
        /// <param name="signer">撤销签章者证书(需已验证登录)</param>
        /// <returns>撤销签章后的临时文档路径</returns>
        public string RemovePdfSignature(string pdfFile, string signFieldName, CertificateBase signer) {
            // Preconditions: the file exists, a field name is given, the signer's device is logged
            // in, and the signer's certificate is valid right now.
            if (!File.Exists(pdfFile)) 
                throw new FileNotFoundException("待撤销签名的PDF文件不存在.");
            if (string.IsNullOrWhiteSpace(signFieldName)) 
                throw new ArgumentException("签名块名称不应为空.");
            if (signer == null || signer.Device == null || !signer.Device.Logined) 
                throw new Exception("撤销签名失败，签署者证书设备未登录.");
            if (!Common.VerifyTimeIn(signer.NotBefore, signer.NotAfter, DateTime.Now))//撤销的时间限制在证书有效期内
                throw new ArgumentException("撤销签名失败,证书未生效或已过期");

            string outFile = GetPdfTempFilePath();
            // The document is opened without a password. CheckPDFPermissions then refuses
            // documents locked by a final certification or by limited permissions.
            using (PdfReader reader = new PdfReader(pdfFile, null)) {
                CheckPDFPermissions(reader);
                AcroFields acroFields = reader.AcroFields;
                if (acroFields == null) {
                    throw new Exception("文档尚未被签名。");
                }
                List<string> signNames = acroFields.GetSignatureNames();
                if (signNames == null || signNames.Count == 0) {
                    throw new Exception("文档尚未被签名。");
                }

                if (!signNames.Contains(signFieldName)) {
                    throw new InvalidOperationException("无法撤销不存在的签名[" + signFieldName + "].");
                }
                //判断证书是否是该签署人
                string signerId = CertificateUtils.GetGetCertificateCN(CertificateUtils.GetCertificate(signer.RawData).IssuerName) + "|" + signer.Company;
                List<Object> signCerts = new List<object>();
                List<string> merged = new List<string>();
                // Extra saddle fields are collapsed, and signFieldName is kept as its group's
                // representative, so IndexOf below finds it.
                List<string> mergedSignNames = MergeMineSignature(signNames, signFieldName, ref merged);
                foreach (var p in mergedSignNames) { 
                    // Each signature is parsed and its certificate collected. A signature without
                    // a certificate is represented by its name string instead.
                    var cert = acroFields.VerifySignature(p, true).SigningCertificate; 
                    if (cert == null) 
                        signCerts.Add(p); 
                    else 
                        signCerts.Add(cert); 
                }
                
                // The position within the merged, document-ordered list decides which signatures
                // count as later ones.
                int removeLocation = mergedSignNames.IndexOf(signFieldName);
                List<string> signers = signCerts.Select(c => {
                    X509Certificate certificate = c as X509Certificate;
                    if (certificate != null) {
                        return CertificateInfo.GetIssuerFields(certificate).GetField("CN") + "|" + CertificateInfo.GetSubjectFields(certificate).GetField("CN");
                    } else {
                        // Signatures without a certificate become "name[无证书]". These strings never
                        // equal signerId, so they count as someone else.
                        return string.Format("{0}[无证书]", c);
                    }
                }).ToList();

                // Only the person who made the signature may remove it.
                if (!signers[removeLocation].Equals(signerId, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("撤销失败，无法撤销其他人的签署信息。");
                }
                // Any later signature from a different identity blocks removal, and the first such
                // signer's subject CN is reported.
                var signersLater = signers.Skip(removeLocation + 1).Where(c => !c.Equals(signerId, StringComparison.OrdinalIgnoreCase));
                //此处不考虑后面印章是本签署人的情况
                if (signers.Count() > 0 && signersLater.Count() > 0) {
                    string signCN = signersLater.First().Split('|')[1];
                    throw new InvalidOperationException("撤销失败，该签名后已有其他人的签署信息。\r\n签署者:" + signCN);
                }

                List<string> blanks = acroFields.GetBlankSignatureNames();
                List<string> signatureDel = new List<string>();
                signatureDel.Add(signFieldName);

                //考虑全部撤销
                bool doReset = signNames.Count == 1;
                // For a saddle seal, the name is rebuilt with its third part set to "S", and every
                // other signature whose name starts with it is removed as well.
                if (IsMineSaddleSign(signFieldName)) {
                    string[] parts = signFieldName.Split('_'); parts[2] = "S";
                    string name = string.Join("_", parts);

                    signatureDel.AddRange(signNames.Where(c => { return c.StartsWith(name) && c != signFieldName; }).ToList());//考虑骑缝印章的撤销的签章块的清理问题
                    if (!doReset) {
                        // When the removed set covers every signature name, the document is
                        // restored as in the single-signature case.
                        doReset = signNames.Count == signatureDel.Count;//骑缝章只有一个
                    }
                } else {
                    // For an ordinary seal, unsigned fields named after it with an extra '_' part,
                    // such as "RALDATIAxx_V2ABC_2" made by AddSignatureAppearance, are removed
                    // too.
                    List<string> blankSign = blanks.Where(c => { return c.StartsWith(signFieldName) && c.Split('_').Length > 2; }).ToList();
                    if (blankSign.Count > 0) {
                        signatureDel.AddRange(blankSign);
                    }
                }

                using (FileStream outputStream = new FileStream(outFile, FileMode.Create, FileAccess.ReadWrite)) {
                    if (doReset) {
                        // Finds the end of the revision that preceded the signature. A value below
                        // 1 means there is no earlier revision to copy.
                        long eofPos = reader.FirstEofPos(acroFields.GetRevisionFileLength(signFieldName));
                        // Without an earlier revision, the fields are cleared, SigFlags is dropped
                        // and matching blank fields are removed. The document is then rewritten in
                        // full.
                        if (eofPos < 1) {
                            foreach (string delName in signatureDel) {
                                acroFields.ClearSignatureField(delName);
                                acroFields.RemoveField(delName);
                            }
                            reader.AcroForm.Remove(PdfName.SIGFLAGS);
                            foreach (string blank in blanks) {
                                if (blank.StartsWith(signFieldName)) {
                                    acroFields.RemoveField(blank);
                                }
                            }
                            // Disposing the stamper writes the whole modified document; nothing
                            // else is needed inside the block.
                            using (new PdfStamper(reader, outputStream)) {
                            }
                        } else {//直接拷贝签名前的修订版
                            // With an earlier revision, the bytes from offset 0 up to eofPos are
                            // copied unchanged. This reproduces the file exactly as it was before
                            // signing.
                            RandomAccessFileOrArray file = reader.SafeFile;
                            file.ReOpen();
                            using (RASInputStream revision = new RASInputStream(new WindowRandomAccessSource(file.CreateSourceView(), 0, eofPos))) {
                                byte[] buffer = new byte[4096];
                                int length = 0;
                                while ((length = revision.Read(buffer, 0, 4096)) > 0) {
                                    outputStream.Write(buffer, 0, length);
                                }
                            }
                            file.Close();
                        }
                    } else {
                        // Otherwise the document is saved in append mode, so earlier signatures
                        // keep their byte ranges, and only the selected fields are removed.
                        using (PdfStamper stamper = new PdfStamper(reader, outputStream, '\0', true)) {
                            stamper.RemoveSignatureField(signatureDel.ToArray());
                        }
                    }
                }
            }
            return outFile;
        } 
        #endregion

        #region 撤销测试用
        #region 此方式清除之后的内容会被处理
        /// <summary>
        /// 撤销合同pdf文档最后一个签章信息。
        /// </summary>
        /// <param name="pdfFile">合同文档</param>
        /// <returns>撤销最后的签章后的临时文档路径</returns>
        public string RemovePdfSignatureTest(string pdfFile) {
            // Removes the last signature field together with every blank signature field, without
            // any signer or permission checks.
            if (!File.Exists(pdfFile)) {
                throw new FileNotFoundException("待撤销签名的PDF文件不存在.");
            }
            string outFile = GetPdfTempFilePath();
            using (PdfReader reader = new PdfReader(new RandomAccessFileOrArray(pdfFile, true), null)) {
                AcroFields acroFields = reader.AcroFields;
                if (acroFields == null) {
                    throw new Exception("文档尚未被签名。");
                }
                List<string> signNames = acroFields.GetSignatureNames();
                // Last() throws InvalidOperationException when the document has no signatures.
                string signatureDel = signNames.Last();
                List<string> blanks = acroFields.GetBlankSignatureNames();
                blanks.Add(signatureDel);
                using (FileStream outputStream = new FileStream(outFile, FileMode.Create, FileAccess.ReadWrite)) {
                    using (PdfStamper stamper = new PdfStamper(reader, outputStream, '\0', true)) {
                        stamper.RemoveSignatureField(blanks.ToArray());
                    }
                }
            }
            return outFile;
        } 
        #endregion
        #endregion
    }

}
