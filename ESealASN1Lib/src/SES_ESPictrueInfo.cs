/*
 * Describes a seal picture as ASN.1 fields: a type string, the raw image bytes, and integer width
 * and height.
 */
namespace ESealASN1Lib
{
    public class SES_ESPictrueInfo
    {
        [Asn1Node(Asn1Type.IA5String)]
        public string type { get; set; }
        [Asn1Node(Asn1Type.Octet_String)]
        public byte[] data { get; set; }
        [Asn1Node(Asn1Type.Integer)]
        public int width { get; set; }
        [Asn1Node(Asn1Type.Integer)]
        public int height { get; set; }
    }
}
