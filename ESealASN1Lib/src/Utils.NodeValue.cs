using System;
using Org.BouncyCastle.Asn1;

namespace ESealASN1Lib
{
    internal partial class Utils
    {
        /// <summary>
        /// 获取ASN.1基础节点的值(由节点自身类型决定)
        /// </summary>
        /// <param name="node">基础节点</param>
        /// <returns></returns>
        public static object GetAsn1NodeValue(Asn1Object node)
        {
            // Passing Integer with typeof(object) makes integers come back by their own size, as
            // int or decimal string, rather than as hex or bytes.
            return GetAsn1NodeValue(node, Asn1Type.Integer, typeof(object));
        }

        /// <summary>
        /// 获取ASN.1基础节点的值
        /// </summary>
        /// <param name="node">基础节点</param>
        /// <param name="asn1Type">节点标记类型，仅在节点自身无法确定时使用(大整数)</param>
        /// <param name="propertyType">属性类型，大整数时决定返回十六进制字符串或字节数组</param>
        /// <returns></returns>
        public static object GetAsn1NodeValue(Asn1Object node, Asn1Type asn1Type, Type propertyType)
        {
            if (node == null || node is Asn1Null) return null;
            // Tagged nodes are unwrapped recursively until a base node is reached, keeping the
            // caller's type hints.
            if (node is Asn1TaggedObject) return GetAsn1NodeValue(((Asn1TaggedObject)node).GetObject(), asn1Type, propertyType);
            if (node is DerInteger)
            {
                var big = ((DerInteger)node).Value;
                // A byte[] property takes priority over the tag type. The unsigned form drops any
                // leading sign byte.
                if (propertyType == typeof(byte[])) return big.ToByteArrayUnsigned();
                if (asn1Type == Asn1Type.BigInteger)
                {
                    //大整数 以偶数长度的十六进制字符串返回
                    string hex = big.ToString(16).ToUpperInvariant();
                    // For example, "ABC" is returned as "0ABC", so the hex always has whole bytes.
                    return hex.Length % 2 == 0 ? hex : "0" + hex;
                }
                // Values under 32 bits fit in int. 2^31 has 32 bits and is returned as a decimal
                // string.
                if (big.BitLength < 32) return big.IntValue;
                return big.ToString();
            }
            if (node is DerBoolean) return ((DerBoolean)node).IsTrue;
            if (node is DerObjectIdentifier) return ((DerObjectIdentifier)node).Id;
            if (node is DerBitString) return ((DerBitString)node).GetBytes();
            if (node is Asn1OctetString) return ((Asn1OctetString)node).GetOctets();
            if (node is DerGeneralizedTime) return ((DerGeneralizedTime)node).ToDateTime();
            if (node is DerUtcTime) return ((DerUtcTime)node).ToAdjustedDateTime();
            if (node is IAsn1String) return ((IAsn1String)node).GetString();
            // 容器等非基础节点原样返回，由调用方判断
            return node;
        }
    }
}
