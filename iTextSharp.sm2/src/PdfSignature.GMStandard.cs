/*
 * Recognises national-standard (GM) electronic seal and signature data encoded in ASN.1, using
 * Asn1Converter. Both helpers catch every exception and report failure as null or false, and
 * SignPdfBase relies on IsGMESealFormat to choose its signing standard.
 */
using System;
using ESealASN1Lib;
using UsbkeyFac;
using UsbkeyFac.Base;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using UsbkeyFac.GM;
using Org.BouncyCastle.Security.Certificates;
using iTextSharp.text.pdf;
using iTextSharp.text;
using Org.BouncyCastle.Tsp;
using iTextSharp.text.io;
using Org.BouncyCastle.Asn1.X509.Qualified;
using System.Security.Cryptography.X509Certificates;
using UsbkeyFac.Utils;
using Org.BouncyCastle.Utilities.IO;

namespace iTextSharp.sm2
{
    public partial class PdfSignature
    {
        #region 国密

        /// <summary>
        /// 用ASN1规范格式化的协同签章数据，可用于判断该数据是否为协同签章数据
        /// </summary>
        /// <param name="asn1Data">asn1格式化的协同签章数据</param>
        /// <returns>为空时说明不是协同签章数据</returns>
        public static ESealASN1Lib.SESSignatureData GetGMSignature(byte[] asn1Data)
        {
            try
            {
                return Asn1Converter.FromAsn1ESSignature(asn1Data);
            }
            catch { return null; }
        }

        /// <summary>
        /// 判断印章数据是否为国密格式的电子印章
        /// </summary>
        /// <param name="esealB64">Base64文本格式的印章数据</param>
        /// <param name="ver">国密印章版本号，不是国密印章时为-1或不大于0的值</param>
        /// <returns>true-是，false-否</returns>
        public static bool IsGMESealFormat(string esealB64, out int ver)
        {
            // ver stays -1 on every failure path: blank input, bad Base64, or a parse error.
            ver = -1;
            try
            {
                if (string.IsNullOrWhiteSpace(esealB64))
                {
                    return false;
                }
                byte[] esealData = Convert.FromBase64String(esealB64);
                // Data that does not parse as a seal throws here and is reported as false before
                // the version is read.
                ESealASN1Lib.SESealData eseal = Asn1Converter.FromAsn1ESeal(esealData);
                string error;
                // A version above 0 means GM format. SignPdfBase gives version 4 its own signing
                // standard.
                ver = UsbkeyFac.Common.GetGMESealVer(esealData, true, out error);
                return ver > 0;
            }
            catch { return false; }
        }

        #endregion
    }
}
