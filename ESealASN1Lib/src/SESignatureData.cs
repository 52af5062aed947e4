/*
 * Models signature records in two shapes: SESSignatureData holds a typed TBS_Sign, and
 * SESSignatureDataEx holds the same part as raw bytes. Both also carry certificate, algorithm OID,
 * signature and timestamp fields. SESSignatureData can also rebuild a DER sequence from its stored
 * signed bytes, certificate and algorithm ID.
 */
using Org.BouncyCastle.Asn1;

namespace ESealASN1Lib
{
    public class SESSignatureData
    {
        [Asn1Node(Asn1Type.Sequence)]
        public TBS_Sign toSign { get; set; }
        [Asn1Node(Asn1Type.Octet_String)]
        public byte[] cert { get; set; }
        [Asn1Node(Asn1Type.Object_Identifier)]
        public string signatureAlgID { get; set; }
        [Asn1Node(Asn1Type.Bit_String)]
        public byte[] signature { get; set; }

        [Asn1Node(Asn1Type.Bit_String, 0,true)]
        public byte[] timeStamp { get; set; }
        public byte[] toSignData { get; internal set; }

        /// <summary>
        /// Builds a DER SEQUENCE in a fixed order: the first ASN.1 object parsed from toSignData,
        /// then cert as an OCTET STRING, then signatureAlgID as an OBJECT IDENTIFIER.
        /// </summary>
        public byte[] toSignDataZWFW
        {
            get
            {
                // If any of the three inputs is missing or empty, the result is null rather than a
                // partial sequence.
                if (toSignData == null || string.IsNullOrEmpty(signatureAlgID) || cert == null)
                {
                    return null;
                }
                Asn1EncodableVector vector = new Asn1EncodableVector();
                using (Asn1InputStream stream = new Asn1InputStream(this.toSignData))
                {
                    // Only the first object in toSignData is read, so any bytes after it are left
                    // out of the result.
                    Asn1Object toSignObject = stream.ReadObject();
                    vector.Add(toSignObject);
                }
                vector.Add(Utils.BuildAsn1Encodable(new Asn1NodeAttribute(Asn1Type.Octet_String), cert));
                vector.Add(Utils.BuildAsn1Encodable(new Asn1NodeAttribute(Asn1Type.Object_Identifier), signatureAlgID));
                return new DerSequence(vector).GetDerEncoded();

            }
        }
    }

    public class SESSignatureDataEx
    {
        [Asn1Node(Asn1Type.Sequence)]
        public byte[] toSign { get; set; }
        [Asn1Node(Asn1Type.Octet_String)]
        public byte[] cert { get; set; }
        [Asn1Node(Asn1Type.Object_Identifier)]
        public string signatureAlgID { get; set; }
        [Asn1Node(Asn1Type.Bit_String)]
        public byte[] signature { get; set; }
        [Asn1Node(Asn1Type.Bit_String, 0, true)]
        public byte[] timeStamp { get; set; }
    }
}
