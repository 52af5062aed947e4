/*
 * Represents one extension entry: an object identifier string, a critical flag, and the extension
 * value as raw octets.
 */
using System;

namespace ESealASN1Lib
{
    public class SES_ExtData
    {
        [Asn1Node(Asn1Type.Object_Identifier)]
        public string extnID { get; set; }

        [Asn1Node(Asn1Type.Boolean)]
        public bool critical { get; set; }

        [Asn1Node(Asn1Type.Octet_String)]
        public byte[] extnValue { get; set; }
    }
}
