/*
 * Describes the signed document: ID, creation time as GeneralizedTime, and paragraph, description
 * and protected-range text; documentLength is kept as an IA5 string rather than a number.
 */
using System;

namespace ESealASN1Lib
{
    public class TBS_PropertyInfo
    {
        [Asn1Node(Asn1Type.IA5String)]
        public string documentId { get; set; }
        [Asn1Node(Asn1Type.GeneralizedTime)]
        public DateTime documentCreateTime { get; set; }
        [Asn1Node(Asn1Type.UTF8String)]
        public string documentParagraph { get; set; }
        [Asn1Node(Asn1Type.IA5String)]
        public string documentLength { get; set; }
        [Asn1Node(Asn1Type.UTF8String)]
        public string documentDescription { get; set; }
        [Asn1Node(Asn1Type.UTF8String)]
        public string documentProtectedRange { get; set; }
    }
}
