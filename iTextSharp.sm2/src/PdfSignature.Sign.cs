/*
 * Signs PDF documents with a certificate held on a device wrapped by CrpytokiUsbkeySignature,
 * either in one step or as a prepare-then-complete pair for signature values produced separately.
 * Every public entry point opens a PdfReader, runs CheckPDFPermissions and hands one or more
 * SignBaseData to SignPdfBase. SignPdfBase builds the visible appearance through
 * BuildSignAppearance, adds further positions for saddle seals, encrypts on a final signature when
 * asked, and chooses a GM or CAdES standard from the seal data. The tsaClient field set by
 * SetTimeStampServer is read by single-step signing, PreSignBegin and PreSignEnd, so both halves
 * of a prepared signature use the same client only if it is left unchanged between
 * SignPdfDocumentPreDo and SignPdfDocumentPreComlete. The digest returned by signing is written
 * back into the first SignBaseData's OriginalHash.
 */
using iTextSharp.text;
using iTextSharp.text.io;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO;
using SysX509Cert = System.Security.Cryptography.X509Certificates.X509Certificate;
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using UsbkeyFac.Base;
using UsbkeyFac.Utils;
using UsbkeyFac;
using UsbkeyFac.Network;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities;
using System.Linq;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Ocsp;
using Functions;
using System.Drawing.Imaging;

namespace iTextSharp.sm2
{
    public partial class PdfSignature
    {
        /// <summary>
        /// 单个印章信息的印章生成模式。
        /// </summary>
        public enum SignShowMode
        {
            /// <summary>
            /// 按文本
            /// </summary>
            Text,
            /// <summary>
            /// 按图片
            /// </summary>
            Image,
            /// <summary>
            /// 不可见
            /// </summary>
            None
        }

        /// <summary>
        /// A null value means signatures are made without a timestamp.
        /// </summary>
        private ITSAClient tsaClient = null;

        /// <summary>
        /// 签名块名称的可以使用的版本
        /// </summary>
        public static readonly List<string> SignBlokcVer = new List<string>() { "V2", "V4" };

        /// <summary>
        /// 设置要使用的时间戳服务
        /// </summary>
        /// <param name="tsaUrl">服务地址</param>
        /// <param name="tsaAccount">用户名</param>
        /// <param name="tsaPassword">密码</param>
        public void SetTimeStampServer(string tsaUrl, string tsaAccount, string tsaPassword)
        {
            // An empty URL clears the client, which turns timestamping off.
            if (!string.IsNullOrEmpty(tsaUrl))
            {
                // URLs containing the listed host name or "192." get the preset client built from
                // the URL alone. Any other URL gets the BouncyCastle client with account and
                // password.
                if (tsaUrl.ToLower().Contains("tsa-server.example") || tsaUrl.Contains("192."))
                {
                    tsaClient = new TSAClientBjca(tsaUrl);
                }
                else
                {
                    tsaClient = new TSAClientBouncyCastle(tsaUrl, tsaAccount, tsaPassword);
                }
            }
            else
            {
                tsaClient = null;
            }
        }
        /// <summary>
        /// 自定义使用一个预定义的时间服务器
        /// </summary>
        /// <param name="customTsaType">如：BJCA</param>
        public void SetTimeStampServer(string customTsaType)
        {
            // The name is matched case-insensitively, and null is treated as empty. Any
            // unrecognised name clears the client.
            customTsaType = (customTsaType ?? "").ToUpper();
            if (customTsaType == "BJCA")
            {
                // The preset client is created without a URL, so whatever default that class holds
                // is used.
                tsaClient = new TSAClientBjca();
            }
            else
            {
                tsaClient = null;
            }
        }
        /// <summary>
        /// 签署PDF文档(返回pdf的内存数据)(民用)
        /// </summary>
        /// <param name="pdfData">被签署pdf文档的内存数据</param>
        /// <param name="pdfPassword">pdf文档的访问密码</param>
        /// <param name="cert">签署证书</param>
        /// <param name="signInfo">印章</param>
        /// <returns>带签章pdf的内存数据</returns>
        public byte[] SignPdfDocument(Byte[] pdfData, string pdfPassword, CertificateBase cert, SignBaseData signInfo)
        {
            // The byte array is wrapped in a stream and signed through the stream overload.
            using (MemoryStream ms = new MemoryStream(pdfData))
            {
                return SignPdfDocument(ms, pdfPassword, cert, signInfo);
            }
        }
        /// <summary>
        /// 签署PDF文档(返回pdf的内存数据)(民用)
        /// </summary>
        /// <param name="pdfData">被签署pdf文档的内存数据</param>
        /// <param name="pdfPassword">pdf文档的访问密码</param>
        /// <param name="cert">签署证书</param>
        /// <param name="signInfo">印章</param>
        /// <returns>带签章pdf的内存数据</returns>
        public byte[] SignPdfDocument(Stream pdfData, string pdfPassword, CertificateBase cert, SignBaseData signInfo)
        {
            // The signature value is computed by the device behind cert. The chain handed to iText
            // contains only the signer's own certificate.
            IExternalSignature externalSignature = new CrpytokiUsbkeySignature(cert);

            List<X509Certificate> chain = new List<X509Certificate>();
            chain.Add(DotNetUtilities.FromX509Certificate(UsbkeyFac.Utils.CertificateUtils.GetCertificate(cert.RawData)));
            byte[] pswd = null;
            if (!string.IsNullOrEmpty(pdfPassword))
            {
                pswd = System.Text.Encoding.ASCII.GetBytes(pdfPassword);
            }


            byte[] signedPdf = null;

            // Rewinds a seekable stream so that a stream that was already read is parsed from its
            // first byte.
            if (pdfData.CanSeek)
            {
                pdfData.Seek(0, SeekOrigin.Begin);
            }
            using (PdfReader reader = new PdfReader(pdfData, pswd))
            {
                // Permissions are checked before any output is created, so a locked document
                // throws without producing a file.
                CheckPDFPermissions(reader);
                using (MemoryStream outputStream = new MemoryStream())
                {
                    // A plain single seal, signed in one step and not as a prepared signature.
                    PreSignResult result = this.SignPdfBase(reader, externalSignature, chain, outputStream, false, false, new SignBaseData[] { signInfo });
                    // The digest produced by signing is returned to the caller through the same
                    // SignBaseData.
                    signInfo.OriginalHash = result.Hash;

                    signedPdf = outputStream.ToArray();
                }
            }
            return signedPdf;
        }

        /// <summary>
        /// 签署PDF文档(返回pdf的文件路径)(民用)
        /// </summary>
        /// <param name="pdfFile">被签署pdf文档的路径</param>
        /// <param name="pdfPassword">pdf文档的访问密码</param>
        /// <param name="cert">签署证书</param>
        /// <param name="signInfo">印章</param>
        /// <returns>带签章pdf的临时文件路径</returns>
        public string SignPdfDocument(string pdfFile, string pdfPassword, CertificateBase cert, SignBaseData signInfo)
        {
            // The signed document goes to a new temporary file whose path is returned.
            string outputFile = GetPdfTempFilePath();
            IExternalSignature externalSignature = new CrpytokiUsbkeySignature(cert);
            List<X509Certificate> chain = new List<X509Certificate>();
            chain.Add(DotNetUtilities.FromX509Certificate(UsbkeyFac.Utils.CertificateUtils.GetCertificate(cert.RawData)));
            byte[] pswd = null;
            if (!string.IsNullOrEmpty(pdfPassword))
            {
                pswd = System.Text.Encoding.ASCII.GetBytes(pdfPassword);
            }

            using (PdfReader reader = new PdfReader(pdfFile, pswd))
            {
                CheckPDFPermissions(reader);
                using (FileStream outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.ReadWrite))
                {
                    PreSignResult result = this.SignPdfBase(reader, externalSignature, chain, outputStream, false, false, new SignBaseData[] { signInfo });
                    signInfo.OriginalHash = result.Hash;
                }
            }
            return outputFile;
        }

        /// <summary>
        /// Refuses to continue when a certification set by a final signature locks the document, or
        /// when its permissions or the password used do not allow changes.
        /// </summary>
        private void CheckPDFPermissions(PdfReader reader)
        {
            // CERTIFIED_FORM_FILLING is the level BuildSignAppearance sets for a final signature,
            // so such documents can no longer be signed or have signatures removed.
            bool certifyLimit = reader.GetCertificationLevel() == PdfSignatureAppearance.CERTIFIED_FORM_FILLING;
            // A permission value below 1 is treated as unrestricted. Otherwise the
            // modify-annotations bit must be set, because signature fields are annotations.
            bool allowSign = (reader.Permissions < 1 || (reader.Permissions & PdfWriter.ALLOW_MODIFY_ANNOTATIONS) == PdfWriter.ALLOW_MODIFY_ANNOTATIONS);
            if (certifyLimit || !allowSign)
            {
                throw new InvalidOperationException("文档已被签名方锁定，操作不被允许，无法进行签章或撤销操作。");
            }
            // Opening with only a user password does not give full permissions, even when the
            // permission bits would allow signing.
            if (!reader.IsOpenedWithFullPermissions)
            {
                throw new InvalidOperationException("操作被文档的‘安全性方法’设置阻止，无法进行。");
            }
        }

        /// <summary>
        /// 签署骑缝章(返回pdf的内存数据)(民用)
        /// </summary>
        /// <param name="pdfData">被签署pdf文档的内存数据</param>
        /// <param name="pdfPassword">pdf文档的访问密码</param>
        /// <param name="cert">签署证书</param>
        /// <param name="signInfos">印章</param>
        /// <returns>带签章pdf的内存数据</returns>
        public byte[] SignPdfDocumentSaddle(Byte[] pdfData, string pdfPassword, CertificateBase cert, List<SignBaseData> signInfos)
        {
            using (MemoryStream ms = new MemoryStream(pdfData))
            {
                return SignPdfDocumentSaddle(ms, pdfPassword, cert, signInfos);
            }
        }

        /// <summary>
        /// 签署骑缝章(返回pdf的内存数据)(民用)
        /// </summary>
        /// <param name="pdfData">被签署pdf文档的内存数据</param>
        /// <param name="pdfPassword">pdf文档的访问密码</param>
        /// <param name="cert">签署证书</param>
        /// <param name="signInfos">印章</param>
        /// <returns>带签章pdf的内存数据</returns>
        public byte[] SignPdfDocumentSaddle(Stream pdfData, string pdfPassword, CertificateBase cert, List<SignBaseData> signInfos)
        {
            IExternalSignature externalSignature = new CrpytokiUsbkeySignature(cert);

            List<X509Certificate> chain = new List<X509Certificate>();
            chain.Add(DotNetUtilities.FromX509Certificate(UsbkeyFac.Utils.CertificateUtils.GetCertificate(cert.RawData)));
            byte[] pswd = null;
            if (!string.IsNullOrEmpty(pdfPassword))
            {
                pswd = System.Text.Encoding.ASCII.GetBytes(pdfPassword);
            }

            byte[] signedPdf = null;
            if (pdfData.CanSeek)
            {
                pdfData.Seek(0, SeekOrigin.Begin);
            }
            using (PdfReader reader = new PdfReader(pdfData, pswd))
            {
                CheckPDFPermissions(reader);
                using (MemoryStream outputStream = new MemoryStream())
                {
                    // saddleSeal is true, so the field name gets the "_S" part and every position
                    // of every SignBaseData becomes part of one signature.
                    PreSignResult result = this.SignPdfBase(reader, externalSignature, chain, outputStream, true, false, signInfos.ToArray());
                    // Only the first SignBaseData receives the digest, because one signature
                    // covers all the seals.
                    signInfos.First().OriginalHash = result.Hash;
                    signedPdf = outputStream.ToArray();
                }
            }
            return signedPdf;
        }

        /// <summary>
        /// 签署骑缝章(返回pdf的文件路径)(民用)
        /// </summary>
        /// <param name="pdfFile">被签署pdf文档的路径</param>
        /// <param name="pdfPassword">pdf文档的访问密码</param>
        /// <param name="cert">签署证书</param>
        /// <param name="signInfos">印章</param>
        /// <returns>带签章pdf的临时文件路径</returns>
        public string SignPdfDocumentSaddle(string pdfFile, string pdfPassword, CertificateBase cert, List<SignBaseData> signInfos)
        {
            string outputFile = GetPdfTempFilePath();
            IExternalSignature externalSignature = new CrpytokiUsbkeySignature(cert);

            List<X509Certificate> chain = new List<X509Certificate>();
            chain.Add(DotNetUtilities.FromX509Certificate(UsbkeyFac.Utils.CertificateUtils.GetCertificate(cert.RawData)));
            byte[] pswd = null;
            if (!string.IsNullOrEmpty(pdfPassword))
            {
                pswd = System.Text.Encoding.ASCII.GetBytes(pdfPassword);
            }

            using (PdfReader reader = new PdfReader(pdfFile, pswd))
            {
                CheckPDFPermissions(reader);
                using (FileStream outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.ReadWrite))
                {
                    PreSignResult result = this.SignPdfBase(reader, externalSignature, chain, outputStream, true, false, signInfos.ToArray());
                    signInfos.First().OriginalHash = result.Hash;
                }
            }
            return outputFile;
        }

        /// <summary>
        /// Builds a printable, locked signature widget on the first position's page and draws the
        /// seal image into it, turning the image first when the page is rotated.
        /// </summary>
        private void AddSignatureAppearance(PdfStamper stamper, SignBaseData signInfo, string baseId, bool containSelf)
        {
            // Only the first position is used; any further positions are ignored here.
            string sealPos = signInfo.SealPositions.First();
            string[] pos = sealPos.Split(',');
            if (pos.Length != 3)
            {
                throw new ArgumentException("SealPosition格式应为[x,y,pageNumber]。");
            }
            if (signInfo.Seal == null)
            {
                throw new ArgumentNullException("Seal");
            }
            // Millimetres to points: a 42 mm seal is 42 / 25.4 * 72 ≈ 119.06 pt.
            float sealWidth = signInfo.SealSpecificationWidth / 25.4f * 72;
            float sealHeight = signInfo.SealSpecificationHeight / 25.4f * 72;
            float posX = float.Parse(pos[0]);
            float posY = float.Parse(pos[1]);
            int page = int.Parse(pos[2]);

            var fieldPos = new iTextSharp.text.Rectangle(posX, posY, posX + sealWidth, posY + sealHeight);

            PdfFormField signature = PdfFormField.CreateSignature(stamper.Writer);
            // The field is named baseId plus '_' plus page. For example, "RALDATIAxx_V2ABC" on
            // page 2 becomes "RALDATIAxx_V2ABC_2", the form RemovePdfSignature looks for among
            // blank fields.
            signature.FieldName = string.Format("{0}_{1}", baseId, page);
            signature.SetWidget(fieldPos, null);
            // The widget is printed and locked so that viewers do not let users move or edit it.
            signature.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
            signature.Put(PdfName.V, stamper.Writer.PdfIndirectReference);

            PdfAppearance sealAppearance = PdfAppearance.CreateAppearance(stamper.Writer, sealWidth, sealHeight);
            iTextSharp.text.Image signSeal = null;
            // Negative rotations are made positive by Math.Abs before the switch.
            int rotate = stamper.Reader.GetPageRotation(page); //度数
            rotate = Math.Abs(rotate);

            // For an unrotated page, the seal bytes are used as they are.
            switch (rotate)
            {
                case 0:
                    signSeal = iTextSharp.text.Image.GetInstance(new MemoryStream(signInfo.Seal));
                    break;
                default:
                    {
                        byte[] imageData = null;
                        // The RotateFlipType values 1, 2 and 3 are 90, 180 and 270 degrees
                        // clockwise. A page rotated 90° gives (360 - 90) / 90 = 3, a 270° turn;
                        // 180° gives 2; 270° gives 1.
                        int offset = (360 - rotate) / 90; //图像逆时针旋转，用360-度数确定增量。
                        using (System.Drawing.Image sealImg = System.Drawing.Image.FromStream(new MemoryStream(signInfo.Seal)))
                        {
                            sealImg.RotateFlip((RotateFlipType)offset);
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // The rotated bitmap is saved as PNG whatever the input format
                                // was.
                                sealImg.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                imageData = ms.ToArray();
                            }
                        }
                        signSeal = iTextSharp.text.Image.GetInstance(new MemoryStream(imageData));
                    }
                    break;
            }
            // The transform scales the image to exactly sealWidth by sealHeight at the box origin,
            // so the aspect ratio is not kept.
            sealAppearance.AddImage(signSeal, sealWidth, 0, 0, sealHeight, 0, 0);
            signature.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, sealAppearance);

            // Only when containSelf is set is the widget attached as an annotation on its page;
            // otherwise it is built but not added.
            if (containSelf)
            {
                signature.Page = page;
                stamper.AddAnnotation(signature, page);
                signature.FieldName = string.Format("{0}_{1}", baseId, page);
            }
        }

        /// <summary>
        /// Fills the signature appearance from signInfo, names the field, and places it visibly in
        /// Image mode, as a text box in Text mode, or as a zero-size field in None mode.
        /// </summary>
        private PdfSignatureAppearance BuildSignAppearance(PdfReader reader, PdfStamper stamper, SignBaseData signInfo, SignShowMode mode = SignShowMode.Image, bool saddleSeal = false)
        {
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            appearance.Reason = signInfo.Reason;
            appearance.Location = signInfo.Location;
            appearance.SignDate = signInfo.SignTime;
            // A final signature certifies the document for form filling only, which makes
            // CheckPDFPermissions refuse any further signing or removal.
            appearance.CertificationLevel = signInfo.IsThisLastSign ? PdfSignatureAppearance.CERTIFIED_FORM_FILLING : PdfSignatureAppearance.NOT_CERTIFIED;
            string signName = "";
            // The version label is "V4" for ASN.1 seal data and "V2" otherwise. For example, key
            // type "K", label "V4", time id "ABC" and a saddle seal give prefix + "K_V4ABC_S".
            string sealVer = GetSignLabelVer(signInfo.ESealData);
            // Gives "RALDATIA<type>_<ver><timeId>[_S]", the pattern IsMineSign and
            // IsMineSaddleSign parse.
            signName = string.Format("RALDATIA{0}_{2}{1}{3}", signInfo.UsbkeyType, GetTimeId(), sealVer, saddleSeal ? ("_S") : "");
            if (mode == SignShowMode.Image)
            {
                string[] pos = signInfo.SealPositions.First().Split(',');
                if (pos.Length != 3)
                {
                    throw new ArgumentException("SealPosition格式应为[x,y,pageNumber]。");
                }
                if (signInfo.Seal == null)
                {
                    throw new ArgumentNullException("Seal");
                }
                // Only the first position is placed here; SignPdfBase adds any others afterwards.
                appearance.SignatureGraphic = iTextSharp.text.Image.GetInstance(new MemoryStream(signInfo.Seal));
                appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                // The seal size is converted from millimetres to points as elsewhere.
                float sealWidth = signInfo.SealSpecificationWidth / 25.4f * 72;
                float sealHeight = signInfo.SealSpecificationHeight / 25.4f * 72;
                float posX = float.Parse(pos[0]);
                float posY = float.Parse(pos[1]);
                int page = int.Parse(pos[2]);
                float textHeight = 0f;
                float textWidth = 0f;
                // The date text is drawn only when ESealDateData is present and its Text is not
                // blank. Otherwise both offsets stay 0.
                if (signInfo.ESealDateData != null && !string.IsNullOrWhiteSpace(signInfo.ESealDateData.Text))
                {
                    //印章日期文本
                    BaseFont baseFont = BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", false);
                    // STSong-Light with UniGB-UCS2-H is the iText Asian font pairing for Chinese
                    // text, so the date can contain CJK characters.
                    appearance.Layer2Font = new iTextSharp.text.Font(baseFont, signInfo.ESealDateData.FontSize, signInfo.ESealDateData.FontBold ? iTextSharp.text.Font.BOLD : iTextSharp.text.Font.NORMAL, new BaseColor(signInfo.ESealDateData.FontColor));
                    appearance.Layer2Text = "DS:" + signInfo.ESealDateData.Text;
                    PdfLine line = ColumnText.GetTextLine(new Phrase(signInfo.ESealDateData.Text, appearance.Layer2Font));
                    // The height needed is font size + gap + |descender|, with 2 used when no line
                    // can be laid out. For example, size 10, gap 2 and descender -2.5 give 14.5
                    // pt.
                    textHeight = appearance.Layer2Font.Size + signInfo.ESealDateData.Space + Math.Abs(line == null ? 2f : line.Descender);
                    textWidth = appearance.Layer2Font.BaseFont.GetWidthPoint(signInfo.ESealDateData.Text, appearance.Layer2Font.Size);
                    // Only width beyond the seal adds to the box. For example, text of 150 pt over
                    // a 113 pt seal gives 37; narrower text gives 0.
                    if (textWidth < sealWidth) textWidth = 0f; else textWidth -= sealWidth;
                    // The offsets are stored on the input object, and SignPdfBase reads them after
                    // this call to enlarge the extra saddle positions. This method must therefore
                    // run first.
                    signInfo.ESealDateData.TextOffset = new SizeF(textWidth, textHeight);
                }
                // The field box grows right and up by the text offsets so that the date fits
                // beside or above the seal.
                iTextSharp.text.Rectangle sealRect = new iTextSharp.text.Rectangle(posX, posY, posX + sealWidth + textWidth, posY + sealHeight + textHeight);
                appearance.SetVisibleSignature(sealRect, page, signName, new SizeF(sealWidth, sealHeight));
            }
            else
            {
                // Text and None modes render the signature description instead of an image and
                // always use page 1.
                appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                iTextSharp.text.Rectangle pageSize = reader.GetPageSize(1);
                float height = pageSize.Height;
                // A box 15 pt from the left and between 15 and 60 pt below the top of page 1, half
                // the page wide. On an 842 pt-high page it spans y 782 to 827.
                iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(15, height - 60, 15 + pageSize.Width / 2, height - 15);
                if (mode == SignShowMode.None)
                {
                    // A zero rectangle makes the signature field invisible.
                    rect = new iTextSharp.text.Rectangle(0, 0, 0, 0);
                }
                appearance.SetVisibleSignature(rect, 1, signName, null);
            }
            return appearance;
        }

        /// <summary>
        /// 骑缝章签署的基类
        /// </summary>
        /// <param name="reader">pdf阅读器</param>
        /// <param name="es">签名数字摘要算法</param>
        /// <param name="chain">证书链</param>
        /// <param name="outputStream">签署文档的内存流</param>
        /// <param name="saddleSeal">是否骑缝章</param>
        /// <param name="preSign">是否预签章</param>
        /// <param name="signInfos">印章信息</param>
        /// <returns>预签署信息，包含：文档摘要值，随机数，文档保留信息</returns>
        private PreSignResult SignPdfBase(PdfReader reader, IExternalSignature es, List<X509Certificate> chain, Stream outputStream, bool saddleSeal = false, bool preSign = false, params SignBaseData[] signInfos)
        {
            // The first SignBaseData sets the reason, time, name and standard for the whole
            // signature; the others only add seal positions.
            SignBaseData curInfo = signInfos.First();
            // A final signature on a document that has no signatures yet is always encrypted,
            // whatever EncrypWhenLastSign says.
            if (curInfo.IsThisLastSign && !curInfo.EncrypWhenLastSign)
            {
                if (reader.AcroFields.GetSignatureNames().Count < 1)
                {
                    curInfo.EncrypWhenLastSign = true;//首次签章
                }
            }
            bool append = true;
            // An incremental update cannot be appended to a document whose cross-reference table
            // was rebuilt, and encryption needs a full rewrite, so both cases rewrite the whole
            // file.
            if (reader.IsRebuilt() || (curInfo.IsThisLastSign && curInfo.EncrypWhenLastSign))
            {
                append = false;//错误的xref需要重建文档
                if (reader.IsRebuilt())
                {
                    try
                    {
                        // Logging is best effort: any failure to write the log is swallowed, so it
                        // never stops signing.
                        string logfile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppLog.log");
                        using (System.IO.StreamWriter writer = new StreamWriter(logfile, true, Encoding.UTF8))
                        {
                            writer.WriteLine(string.Format("[{0:yyyyMMddHHmmss}]文档交叉引用表错误,已重建.", DateTime.Now), curInfo.ESealSimpleData?.Content);
                        }
                    }
                    catch { }
                }
            }
            // Memory output keeps the signing work in memory. File output uses a separate
            // temporary file while the signature space is reserved.
            string tempFile = outputStream is MemoryStream ? null : GetPdfTempFilePath();

            using (PdfStamper stamper = PdfStamper.CreateSignature(reader, outputStream, '\0', tempFile, append))
            {
                // A final encrypted signature also flattens the form fields.
                stamper.FormFlattening = curInfo.IsThisLastSign && curInfo.EncrypWhenLastSign;
                //签名外观
                PdfSignatureAppearance appearance = BuildSignAppearance(reader, stamper, curInfo, SignShowMode.Image, saddleSeal);
                // Extra positions are needed when several SignBaseData were given or the first has
                // more than one position.
                if (signInfos.Length > 1 || curInfo.SealPositions.Count > 1)
                {
                    // Every extra seal is enlarged by the first seal's date-text offsets, which
                    // were computed in BuildSignAppearance above.
                    float offsetX = curInfo.ESealDateData?.TextOffset.Width ?? 0;
                    float offsetY = curInfo.ESealDateData?.TextOffset.Height ?? 0;

                    var list = new List<PdfSignatureAppearance.SealPosition>();
                    foreach (var info in signInfos)
                    {
                        float sealWidth = info.SealSpecificationWidth / 25.4f * 72;
                        float sealHeight = info.SealSpecificationHeight / 25.4f * 72;
                        foreach (var pos in info.SealPositions)
                        {
                            string[] posArray = pos.Split(',');
                            // Each position string must be "x,y,page"; a shorter string throws
                            // from the indexer.
                            list.Add(new PdfSignatureAppearance.SealPosition() { Height = sealHeight + offsetY, Width = sealWidth + offsetX, Seal = info.Seal, X = float.Parse(posArray[0]), Y = float.Parse(posArray[1]), Page = int.Parse(posArray[2]) });
                        }
                    }
                    appearance.SetAppearanceReferencePositon(list);
                }
                stamper.Writer.CompressionLevel = PdfStream.DEFAULT_COMPRESSION;
                if (curInfo.IsThisLastSign && curInfo.EncrypWhenLastSign) //加密
                    stamper.Writer.SetEncryption(false, null, defaultPassword, PdfWriter.ALLOW_PRINTING);
                int gmVersion;
                // GM detection uses the first SignBaseData's ESealData only.
                bool isGM = IsGMESealFormat(signInfos.First().ESealData, out gmVersion);
                // GM version 4 uses CNS_CADES_BES, any other GM version uses HN_BES, and non-GM
                // seals use CADES.
                SignStandard signStandard = isGM ? ((gmVersion == 4 ? SignStandard.CNS_CADES_BES : SignStandard.HN_BES)) : SignStandard.CADES;

                if (preSign)
                {
                    // Preparation returns here, before any signature value exists. GM seals pass
                    // their raw decoded bytes, and other seals pass their parsed ESealSimpleData.
                    return MakeSignature.PreSignBegin(appearance, es, chain, this.tsaClient, 0, signStandard, isGM ? null : signInfos.First().ESealSimpleData, isGM ? Convert.FromBase64String(signInfos.First().ESealData) : null);
                }
                PreSignResult result = new PreSignResult();
                if (isGM)
                {
                    // GM signing embeds the decoded seal bytes in the signature and returns the
                    // digest.
                    result.Hash = MakeSignature.SignDetachedCHNStandard(appearance, es, chain, this.tsaClient, 0, CryptoStandard.CMS, Convert.FromBase64String(signInfos.First().ESealData), signStandard);
                }
                else
                {
                    // Non-GM signing is plain detached CMS with no CRL or OCSP clients. The
                    // timestamp client is still used when set.
                    result.Hash = MakeSignature.SignDetached(appearance, es, chain, null, null, this.tsaClient, 0, CryptoStandard.CMS, signInfos.First().ESealSimpleData);
                }
                return result;
            }
        }
        /// <summary>
        /// pdf预签名
        /// </summary>
        /// <param name="pdfFile">被签名文档</param>
        /// <param name="pdfPassword">文档访问密码</param>
        /// <param name="cert">签名证书</param>
        /// <param name="isSaddle">是否骑缝章</param>
        /// <param name="signInfos">印章数据</param>
        /// <returns>预签章数据</returns>
        public PreSignResult SignPdfDocumentPreDo(string pdfFile, string pdfPassword, CertificateBase cert, bool isSaddle, List<SignBaseData> signInfos)
        {
            using (FileStream fs = File.OpenRead(pdfFile))
            {
                return SignPdfDocumentPreDo(fs, pdfPassword, cert, isSaddle, signInfos);
            }
        }
        /// <summary>
        /// pdf预签名
        /// </summary>
        /// <param name="pdfFile">被签名文档</param>
        /// <param name="pdfPassword">文档访问密码</param>
        /// <param name="cert">签名证书</param>
        /// <param name="isSaddle">是否骑缝章</param>
        /// <param name="signInfos">印章数据</param>
        /// <returns>预签章数据</returns>
        public PreSignResult SignPdfDocumentPreDo(Stream pdfFile, string pdfPassword, CertificateBase cert, bool isSaddle, List<SignBaseData> signInfos)
        {
            // The prepared document is written to this temporary file, and its path travels in the
            // result to the completing call.
            string sourcePath = GetPdfTempFilePath();
            IExternalSignature es = new CrpytokiUsbkeySignature(cert);
            List<X509Certificate> chain = new List<X509Certificate>();
            chain.Add(DotNetUtilities.FromX509Certificate(UsbkeyFac.Utils.CertificateUtils.GetCertificate(cert.RawData)));
            byte[] pswd = null;
            if (!string.IsNullOrEmpty(pdfPassword))
            {
                pswd = System.Text.Encoding.ASCII.GetBytes(pdfPassword);
            }
            PreSignResult result = null;
            using (PdfReader reader = new PdfReader(pdfFile, pswd))
            {
                CheckPDFPermissions(reader);
                using (FileStream outFileStream = new FileStream(sourcePath, FileMode.Create, FileAccess.ReadWrite))
                {
                    // preSign is true, so SignPdfBase stops after preparation and returns the
                    // digest to be signed elsewhere.
                    result = SignPdfBase(reader, es, chain, outFileStream, isSaddle, true, signInfos.ToArray());
                }
            }
            // PdfFile is the path SignPdfDocumentPreComlete finishes and returns.
            result.PdfFile = sourcePath;
            return result;
        }
        /// <summary>
        /// 预签名完成
        /// </summary>
        /// <param name="cert">签名证书</param>
        /// <param name="signature">预签名返回的签名值</param>
        /// <param name="preSign">预签名传出的数据</param>
        /// <returns>成功返回完成签章的pdf文档的路径</returns>
        public string SignPdfDocumentPreComlete(CertificateBase cert, byte[] signature, PreSignResult preSign)
        {
            // The chain is rebuilt from the same certificate as in preparation. PreSignEnd then
            // inserts the externally produced signature value into the prepared file using the
            // current tsaClient.
            IExternalSignature es = new CrpytokiUsbkeySignature(cert);
            List<X509Certificate> chain = new List<X509Certificate>();
            chain.Add(DotNetUtilities.FromX509Certificate(UsbkeyFac.Utils.CertificateUtils.GetCertificate(cert.RawData)));
            MakeSignature.PreSignEnd(es, chain, preSign, signature, this.tsaClient);
            return preSign.PdfFile;
        }
    }
}
