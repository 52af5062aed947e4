/*
 * Defines the to-be-signed content: version defaulting to 4, the seal, a GeneralizedTime stamp,
 * the data digest bits, a property string, and extDatas typed only as object.
 */
using System;

namespace ESealASN1Lib
{
    /// <summary>
    /// 签名数据实体
    /// </summary>
    public class TBS_Sign
    {
        [Asn1Node(Asn1Type.Integer)]
        public int version { get; set; } = 4;//版本
        [Asn1Node(Asn1Type.Sequence)]
        public SESealData eseal { get; set; }//电子印章对象
        [Asn1Node(Asn1Type.GeneralizedTime)]
        public DateTime timeInfo { get; set; } //时间印戳
        [Asn1Node(Asn1Type.Bit_String)]
        public byte[] dataHash { get; set; }//原文摘要
        [Asn1Node(Asn1Type.IA5String)]
        public string propertyInfo { get; set; }
        [Asn1Node(Asn1Type.Sequence_Of, 0, true)]
        public object extDatas { get; set; }

    }
}
