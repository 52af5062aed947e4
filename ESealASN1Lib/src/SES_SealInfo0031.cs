/*
 * Groups the 0031 seal information: header, seal ID string, property block and picture, each
 * nested as an ASN.1 sequence, followed by a sequence-of of extension entries.
 */
using System.Collections.Generic;

namespace ESealASN1Lib
{
    public class SES_SealInfo0031
    {
        [Asn1Node(Asn1Type.Sequence)]
        public SES_Header header { get; set; }

        [Asn1Node(Asn1Type.IA5String)]
        public string esID { get; set; }

        [Asn1Node(Asn1Type.Sequence)]
        public SES_ESPropertyInfo0031 property { get; set; }

        [Asn1Node(Asn1Type.Sequence)]
        public SES_ESPictrueInfo picture { get; set; }

        [Asn1Node(Asn1Type.Sequence_Of, true)]
        public List<SES_ExtData> extDatas { get; set; }
    }

}
