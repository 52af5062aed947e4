/*
 * Pairs the 0031 seal information with its signing data; eSealInfoData can be set only from inside
 * this assembly.
 */
namespace ESealASN1Lib
{
    public class SESealData0031
    {
        [Asn1Node(Asn1Type.Sequence)]
        public SES_SealInfo0031 eSealInfo { get; set; }

        [Asn1Node(Asn1Type.Sequence)]
        public SES_SignInfo0031 signInfo { get; set; }

        public byte[] eSealInfoData { get; internal set; }
    }
}
