using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Drawing;
using UsbkeyFac;
using UsbkeyFac.Base;
using UsbkeyFac.Utils;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities.Encoders;
using iTextSharp.text;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Tsp;
using UsbkeyFac.Network;
using Functions;
using ESealASN1Lib;

namespace iTextSharp.sm2
{
    public partial class PdfSignature
    {
        /// <summary>
        /// 印章数据
        /// </summary>
        [Serializable]
        public class SignBaseData
        {
            /// <summary>
            /// Inserted into the signature name right after "RALDATIA", so it must not contain '_'.
            /// </summary>
            public string UsbkeyType { get; set; }
            /// <summary>
            /// 签署原因，建议使用“Xxx批准通过单位审批”
            /// </summary>
            public string Reason { get; set; }
            /// <summary>
            /// 签章地点
            /// </summary>
            public string Location { get; set; }
            /// <summary>
            /// 签名时间(由于时间戳的影响签署时间可能更新)
            /// </summary>
            public DateTime SignTime { get; set; }
            /// <summary>
            /// 要签署到pdf文档中的印章图片(image格式，如png、bmp、jpg格式)
            /// </summary>
            public byte[] Seal { get; set; }
            /// <summary>
            /// 印章的规格的宽
            /// </summary>
            public float SealSpecificationWidth { get; set; }
            /// <summary>
            /// 印章的规格的高
            /// </summary>
            public float SealSpecificationHeight { get; set; }
            /// <summary>
            /// 电子印章信息
            /// </summary>
            public string ESealData { get; set; }
            /// <summary>
            /// 电子印章的绘图信息
            /// </summary>
            public PdfESealSimpleData ESealSimpleData { get; set; }
            /// <summary>
            /// 电子印章日期的绘制信息，为null时将不绘制日期
            /// </summary>
            public PdfESealDateData ESealDateData { get; set; }
            /// <summary>
            /// 要签署印章的位置，x,y,pageNumber
            /// </summary>
            public List<string> SealPositions { get; set; } = new List<string>();
            /// <summary>
            /// 本次签章完成后是否进行最后签章，最后签章后将带加密参数(除打印外文档禁止不重新签章的全部操作)
            /// </summary>
            public bool IsThisLastSign { get; set; } = false;
            /// <summary>
            /// 最后签章时是否加密
            /// </summary>
            public bool EncrypWhenLastSign { get; set; } = false;

            /// <summary>
            /// 摘要数据(Base64编码字符串), 预签章时返回该数据
            /// </summary>
            public string OriginalHash { get; set; }
        }

        /// <summary>
        /// 验证信息
        /// </summary>
        [Serializable]
        public class VerifyBaseData
        {
            /// <summary>是否为文档的可见签名</summary>
            public bool SignatureVisible { get; set; } = true;
            /// <summary>
            /// 签名域名称
            /// </summary>
            public string SignatureName { get; set; }
            /// <summary>
            /// 签名证书
            /// </summary>
            public byte[] Certificate { get; set; }
            /// <summary>
            /// 签署的原因信息
            /// </summary>
            public string Reason { get; set; }
            /// <summary>
            /// 签署的地点信息
            /// </summary>
            public string Location { get; set; }
            /// <summary>
            /// 签署时间
            /// </summary>
            public DateTime SignTime { get; set; }
            /// <summary>
            /// 电子印章信息
            /// </summary>
            [Obsolete("查看ESealSimpleData数据")]
            public string ESealData { get; set; }
            /// <summary>
            /// 章的解析数据
            /// </summary>
            public PdfESealSimpleData ESealSimpleData { get; set; }
            /// <summary>
            /// 签章验证状态标志，1:验证通过，2:验证不通过，3:未验证，默认值为2。
            /// </summary>
            public string VerifyResult { get; set; } = "2";
            /// <summary>
            /// 签名块的页面位置,为-1时无位置
            /// </summary>
            public int PageIndex { get; set; }
            /// <summary>
            /// 签名块的在当前页面中位置
            /// </summary>
            public RectangleF SignBlockPosition { get; set; }
            /// <summary>
            /// 指示文档是否被加密（文档访问被口令保护，或系统策略设置所保护。）
            /// </summary>
            public bool IsDocumentEncrypted { get; set; } = false;
            /// <summary>
            /// 时间戳的标识时间
            /// </summary>
            public DateTime? SignTimeTimestamp { get; set; }
            /// <summary>
            /// 时间戳的时间签发证书
            /// </summary>
            public byte[] TimestampCertificate { get; set; }
            /// <summary>
            /// 时间戳签发者
            /// </summary>
            public string TimestampIssuer { get; set; }
            /// <summary>
            /// 时间戳签发者单位
            /// </summary>
            public string TimestampUser { get; set; }
            /// <summary>
            /// 本签名域到文档末尾的实际长度
            /// </summary>
            public List<long> RevisionFileLength { get; set; }
            /// <summary>
            /// 克隆当前值
            /// </summary>
            /// <returns>新对象</returns>
            public VerifyBaseData Clone()
            {
                // Byte arrays and the revision list are copied deeply; other reference fields such
                // as ESealSimpleData are still shared.
                return Clone(this);
            }
            /// <summary>
            /// 克隆当前值
            /// </summary>
            /// <returns>新对象</returns>
            public virtual VerifyBaseData Clone(VerifyBaseData data)
            {
                if (data == null) return null;
                VerifyBaseData newInstance = (VerifyBaseData)data.MemberwiseClone();
                newInstance.Certificate = data.Certificate == null ? null : (byte[])data.Certificate.Clone();
                newInstance.TimestampCertificate = data.TimestampCertificate == null ? null : (byte[])data.TimestampCertificate.Clone();
                newInstance.RevisionFileLength = data.RevisionFileLength == null ? null : new List<long>(data.RevisionFileLength);
                return newInstance;
            }
        }
        /// <summary>
        /// 签章验证设置。
        /// </summary>
        [Serializable]
        public class VerifySetting
        {
            /// <summary>
            /// 是否验证第三方签章
            /// </summary>
            public bool VerfiyThirdSign { get; set; } = false;
            /// <summary>
            /// 是否验证时间戳
            /// </summary>
            public bool VerifyTimestamp { get; set; } = true;
            /// <summary>
            /// 是否验证签章
            /// </summary>
            public bool VerifySignature { get; set; } = true;
            /// <summary>
            /// 要验证的签章名称列表
            /// </summary>
            public List<string> VerifyNames { get; set; } = new List<string>();
        }
    }
}
