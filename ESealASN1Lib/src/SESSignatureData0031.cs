/*
 * Models a 0031-form signature: the to-be-signed structure, its raw encoded bytes, and the
 * signature bits.
 */
namespace ESealASN1Lib
{
    public class SESSignatureData0031
    {
        [Asn1Node(Asn1Type.Sequence)]
        public TBS_Sign0031 toSign { get; set; }
        public byte[] toSignData { get; internal set; }
        [Asn1Node(Asn1Type.Bit_String)]
        public byte[] signature { get; set; }
    }
}
