/*
 * Defines the 0031 to-be-signed content: version defaulting to 1, the 0031 seal, timeInfo kept as
 * raw bit-string bytes rather than a DateTime, the data digest and a property string. Unlike
 * TBS_Sign, it also places the signer certificate and algorithm OID inside the signed part.
 */
using Org.BouncyCastle.Asn1.X500;

namespace ESealASN1Lib
{
    /// <summary>
    /// 签名数据实体
    /// </summary>
    public class TBS_Sign0031
    {
        [Asn1Node(Asn1Type.Integer)]
        public int version { get; set; } = 1;//版本
        [Asn1Node(Asn1Type.Sequence)]
        public SESealData0031 eseal { get; set; }//电子印章对象
        [Asn1Node(Asn1Type.Bit_String)]
        public byte[] timeInfo { get; set; } //时间印戳
        [Asn1Node(Asn1Type.Bit_String)]
        public byte[] dataHash { get; set; }//原文摘要
        [Asn1Node(Asn1Type.IA5String)]
        public string propertyInfo { get; set; }
        [Asn1Node(Asn1Type.Octet_String)]
        public byte[] cert { get; set; }//签名证书
        [Asn1Node(Asn1Type.Object_Identifier)]
        public string signatureAlgorithm { get; set; }
    }
}
