/*
 * Holds the seal's signing data: the signer certificate bytes, the algorithm OID as a string, and
 * the signature bits.
 */
namespace ESealASN1Lib
{
    public class SES_SignInfo0031
    {
        [Asn1Node(Asn1Type.Octet_String)]
        public byte[] cert { get; set; }
        [Asn1Node(Asn1Type.Object_Identifier)]
        public string signAlgorithm { get; set; }
        [Asn1Node(Asn1Type.Bit_String)]
        public byte[] signData { get; set; }
    }
}
