/*
 * Declares the current-version seal classes that Asn1Converter encodes and decodes. SESealData
 * wraps the seal info together with the maker's certificate, algorithm and signed value.
 * SES_SealInfo holds header, ID, properties, picture and extensions, while SES_ESPropertyInfo and
 * SES_Cert_CertDigestObj describe properties and certificate entries. Each mapped property carries
 * an Asn1Node attribute naming its ASN.1 type; eSealInfoData has none and is filled by
 * Asn1Converter after decoding. A new SES_Header defaults to ID "ES" and version 4, the version
 * GetDataVersion treats as the current layout.
 */
using System;
using System.Collections.Generic;

namespace ESealASN1Lib
{
    #region "电子印章结构 ASN.1数据对象"

    /// <summary>
    /// 电子印章数据
    /// </summary>
    public class SESealData
    {
        /// <summary>
        /// 印章使用信息
        /// </summary>
        [Asn1Node(Asn1Type.Sequence)]
        public SES_SealInfo eSealInfo { get; set; }
        /// <summary>
        /// 印章制作机构数字证书
        /// </summary>
        [Asn1Node(Asn1Type.Octet_String)]
        public byte[] cert { get; set; }
        /// <summary>
        /// 印章制作时的签名算法
        /// </summary>
        [Asn1Node(Asn1Type.Object_Identifier)]
        public string signAlgID { get; set; }
        /// <summary>
        /// 印章制作时的签名制作结果
        /// </summary>
        [Asn1Node(Asn1Type.Bit_String)]
        public byte[] signedValue { get; set; }
        /// <summary>
        /// 印章使用信息的序列化数据值
        /// 仅当读取数据时使用
        /// </summary>
        public byte[] eSealInfoData { get; internal set; }
    }

    /// <summary>
    /// 电子印章结构
    /// </summary>
    public class SES_SealInfo
    {
        /// <summary>
        /// 印章标头
        /// </summary>
        [Asn1Node(Asn1Type.Sequence)]
        public SES_Header header { get; set; }
        /// <summary>
        /// 印章编号（全局唯一）
        /// </summary>
        [Asn1Node(Asn1Type.IA5String)]
        public string esID { get; set; }
        /// <summary>
        /// 印章自身属性数据
        /// </summary>
        [Asn1Node(Asn1Type.Sequence)]
        public SES_ESPropertyInfo property { get; set; }
        /// <summary>
        /// 印章图片数据
        /// </summary>
        [Asn1Node(Asn1Type.Sequence)]
        public SES_ESPictrueInfo picture { get; set; }
        /// <summary>
        /// 扩展数据
        /// </summary>
        [Asn1Node(Asn1Type.Sequence_Of, true)]
        public List<SES_ExtData> extDatas { get; set; }
    }

    /// <summary>
    /// 电子印章标头
    /// </summary>
    public class SES_Header
    {
        /// <summary>
        /// 标识为4个字节的文本值——ES
        /// </summary>
        [Asn1Node(Asn1Type.IA5String)]
        public string ID { get; set; } = "ES";
        /// <summary>
        /// 标识的版本号，此版本为0x04
        /// </summary>
        [Asn1Node(Asn1Type.Integer)]
        public int version { get; set; } = 4;
        /// <summary>
        /// 厂商的商标
        /// </summary>
        [Asn1Node(Asn1Type.IA5String)]
        public string Vid { get; set; }
    }

    /// <summary>
    /// 印章属性信息
    /// </summary>
    public class SES_ESPropertyInfo
    {
        /// <summary>
        /// 印章类型
        /// </summary>
        [Asn1Node(Asn1Type.Integer)]
        public string type { get; set; }

        /// <summary>
        /// 获取印章类型名称。
        /// </summary>
        /// <returns></returns>
        public string GetTypeName()
        {
            // A null or blank type gives an empty name instead of reaching the padding below.
            if(string.IsNullOrWhiteSpace(type))
            {
                return "";
            }
            // The seal type is text even though it is marked Integer. Padding lets a one-digit
            // type match, so "1" becomes "01" and returns the first label, while two-digit text
            // from TransSealData matches directly.
            switch (type.PadLeft(2,'0'))
            {
                case "01":
                    return "电子法定名称章";
                case "02":
                    return "电子财务专用章";
                case "03":
                    return "电子发票专用章";
                case "04":
                    return "电子合同专用章";
                case "05":
                    return "电子名章";
                case "99":
                    return "其他";
                // Unknown codes return type as stored, not padded, so "7" gives "7" and "07" gives
                // "07".
                default:
                    return type;
            }
        }
        /// <summary>
        /// 印章名称
        /// </summary>
        [Asn1Node(Asn1Type.UTF8String)]
        public string name { get; set; }
        //证书列表类型
        [Asn1Node(Asn1Type.Integer)]
        public int certListType { get; set; }
        /// <summary>
        /// 印章对应的数字证书列表
        /// </summary>
        [Asn1Node(Asn1Type.Sequence_Of, ChoiceTypes = new Type[] { typeof(byte[]), typeof(SES_Cert_CertDigestObj) })]
        public List<object> certList { get; set; }
        /// <summary>
        /// 印章创建日期
        /// </summary>
        [Asn1Node(Asn1Type.GeneralizedTime)]
        public DateTime createDate { get; set; }
        /// <summary>
        /// 印章权限起始日期
        /// </summary>
        [Asn1Node(Asn1Type.GeneralizedTime)]
        public DateTime validStart { get; set; }
        /// <summary>
        /// 印章权限终止日期
        /// </summary>
        [Asn1Node(Asn1Type.GeneralizedTime)]
        public DateTime validEnd { get; set; }
    }

    /// <summary>
    /// 证书数字摘要对象
    /// </summary>
    public class SES_Cert_CertDigestObj
    {
        /// <summary>
        /// 生成证书数字摘要的算法
        /// </summary>
        [Asn1Node(Asn1Type.PrintableString)]
        public string type { get; set; }

        /// <summary>
        /// 摘要值
        /// </summary>
        [Asn1Node(Asn1Type.Octet_String)]
        public byte[] value { get; set; }
    }
    #endregion

}
