namespace ESealASN1Lib
{
    /// <summary>
    /// 枚举 Asn1序列节点类型
    /// </summary>
    public enum Asn1Type
    {
        Sequence,
        Octet_String,
        Object_Identifier,
        Bit_String,
        IA5String,
        Integer,
        /// <summary>
        /// 大整数
        /// 序列化 支持 i16进制字符串、byte[]
        /// 序列化 为  字节数组
        /// </summary>
        BigInteger,
        UTF8String,
        GeneralizedTime,
        UTCTime,
        Sequence_Of,
        PrintableString,
        Boolean,
        Set,
        Set_Of
    }
}
