/*
 * Attaches ASN.1 metadata to classes and properties: a node type, a tag number that is either
 * absent or non-negative, and an optional flag. The shorter constructors forward to the full one,
 * passing int.MinValue + 1 when no tag is given.
 */
using System;

namespace ESealASN1Lib
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class Asn1NodeAttribute : Attribute
    {
        /// <summary>
        /// No constructor sets this, so it stays null unless given as a named argument.
        /// </summary>
        public Type[] ChoiceTypes;

        public Asn1NodeAttribute(Asn1Type asn1Type) : this(asn1Type, int.MinValue + 1, false)
        {

        }

        public Asn1NodeAttribute(Asn1Type asn1Type, int tagNo) : this(asn1Type, tagNo, false)
        {

        }

        public Asn1NodeAttribute(Asn1Type asn1Type, bool optional) : this(asn1Type, int.MinValue + 1, optional)
        {

        }

        public Asn1NodeAttribute(Asn1Type asn1Type, int tagNo, bool optional)
        {
            Type = asn1Type;
            // The sentinel int.MinValue + 1 becomes a null TagNo; any other negative value throws,
            // so -1 is rejected while 0 is kept.
            if (tagNo == int.MinValue + 1)
            {
                TagNo = null;
            }
            else if (tagNo < 0)
            {
                throw new ArgumentException("不应小于零", nameof(tagNo));
            }
            else
            {
                TagNo = tagNo;
            }
            Optional = optional;
        }

        public Asn1Type Type { get; set; }

        public int? TagNo { get; set; }

        public bool Optional { get; set; }
    }
}
