using Org.BouncyCastle.Asn1;

namespace ESealASN1Lib
{
    /// <summary>
    /// ASN.1数据的文本格式化(交由BouncyCastle的Asn1Dump完成)
    /// </summary>
    internal static class Asn1Dump
    {
        /// <summary>
        /// 将ASN.1对象格式化为文本
        /// </summary>
        /// <param name="obj">ASN.1对象</param>
        /// <param name="verbose">是否输出节点内容</param>
        /// <param name="trimEnd">是否去掉末尾的换行</param>
        /// <returns></returns>
        public static string DumpAsString(object obj, bool verbose, bool trimEnd)
        {
            // Objects that are not ASN.1 are just converted with ToString, and null becomes "".
            // trimEnd removes the trailing line break of the dump.
            string text = obj is Asn1Encodable
                ? Org.BouncyCastle.Asn1.Utilities.Asn1Dump.DumpAsString((Asn1Encodable)obj, verbose)
                : (obj ?? "").ToString();
            return trimEnd ? text.TrimEnd() : text;
        }
    }
}
