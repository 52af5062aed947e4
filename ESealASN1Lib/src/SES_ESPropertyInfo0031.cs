/*
 * Models the seal property block of the 0031 form: an integer seal type, a UTF-8 name, a list of
 * raw certificate byte arrays, and three UTCTime dates for creation and validity. Each property is
 * tagged with the ASN.1 type it maps to.
 */
using System;
using System.Collections.Generic;

namespace ESealASN1Lib
{
    public class SES_ESPropertyInfo0031
    {
        [Asn1Node(Asn1Type.Integer)]
        public int type { get; set; }

        /// <summary>
        /// Formats type with at least two digits, so 3 becomes "03" and maps to a fixed label;
        /// codes without a case come back as text, so 7 gives "07" and 123 gives "123".
        /// </summary>
        public string GetTypeName()
        {
            string hex = type.ToString("D2");
            switch (hex)
            {
                case "01":
                    return "电子法定名称章";
                case "02":
                    return "电子财务专用章";
                case "03":
                    return "电子发票专用章";
                case "04":
                    return "电子合同专用章";
                case "05":
                    return "电子名章";
                case "99":
                    return "其他";
                default:
                    return hex;
            }
        }

        [Asn1Node(Asn1Type.UTF8String)]
        public string name { get; set; }

        [Asn1Node(Asn1Type.Sequence_Of)]
        public List<byte[]> certList { get; set; }

        [Asn1Node(Asn1Type.UTCTime)]
        public DateTime createDate { get; set; }

        [Asn1Node(Asn1Type.UTCTime)]
        public DateTime validStart { get; set; }

        [Asn1Node(Asn1Type.UTCTime)]
        public DateTime validEnd { get; set; }

    }
}
