/*
 * Converts electronic seal and electronic signature records between object form and DER-encoded
 * ASN.1, in a current layout whose header version is 4 and in an older layout modelled by the 0031
 * classes. Encoding hands an object to Utils.BuildDerSequence. Decoding reads one ASN.1 object
 * with BouncyCastle, requires a SEQUENCE root and maps it through Utils.GetSequenceValue.
 * GetDataVersion decides which layout a byte array holds, and when the version is not 4 the
 * decoders for the current classes fall back to the 0031 decoders followed by TransSealData or
 * TransSignData. After each decode, the signed portion is re-extracted from the parsed tree as DER
 * and stored on the result next to the mapped fields.
 */
using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Tsp;

namespace ESealASN1Lib
{
    /// <summary>
    /// 电子印章ASN.1编码辅助类。
    /// </summary>
    public class Asn1Converter
    {
        /// <summary>  
        /// 将电子印章数据对象SESealData转换为二进制流
        /// </summary>
        /// <param name="eSealData">电子印章数据对象</param>
        /// <param name="forSigning">true:返回待签名数据,false:返回电子印章数据</param>
        /// <returns></returns>
        public static byte[] ToAsn1ESeal(SESealData eSealData, bool forSigning)
        {
            // Every part the encoder descends into is checked first, including header, property
            // and picture, so a missing part raises ArgumentNullException naming that part before
            // any encoding starts.
            if (eSealData == null)
            {
                throw new System.ArgumentNullException("eSealData");
            }
            if (eSealData.eSealInfo == null)
            {
                throw new System.ArgumentNullException("eSealInfo");
            }
            if (eSealData.eSealInfo.header == null)
            {
                throw new System.ArgumentNullException("header");
            }
            if (eSealData.eSealInfo.property == null)
            {
                throw new System.ArgumentNullException("property");
            }
            if (eSealData.eSealInfo.picture == null)
            {
                throw new System.ArgumentNullException("picture");
            }
            // With forSigning only the seal info is encoded, which gives the bytes the seal maker
            // signs; otherwise the whole record is encoded, with cert, algorithm and signed value.
            // The cast to object gives both branches of the conditional a common type.
            var obj = forSigning ? eSealData.eSealInfo as object : eSealData;
            return Utils.BuildDerSequence(obj).GetDerEncoded();
        }

        /// <summary>
        /// 将电子印章二进制数据转换为SESealData
        /// </summary>
        /// <param name="asn1ESealData"></param>
        /// <returns></returns>
        public static SESealData FromAsn1ESeal(byte[] asn1ESealData)
        {
            if (asn1ESealData == null)
            {
                throw new System.ArgumentNullException("asn1ESealData");
            }
            // Anything not reported as version 4 is decoded as a V3.1 seal and mapped onto
            // SESealData. This includes the 4444 that GetDataVersion returns for version-4 data in
            // the older layout.
            if (GetDataVersion(asn1ESealData, true) != 4)
            {
                return TransSealData(From0031ESeal(asn1ESealData));
            }
            using (Asn1InputStream s = new Asn1InputStream(asn1ESealData))
            {
                //读取待解析数据
                Asn1Object obj = s.ReadObject();
                // An empty input makes ReadObject return null, and a lone ASN.1 NULL is also
                // rejected; both cases raise ArgumentException.
                if (obj == null || obj is Asn1Null || obj == DerNull.Instance)
                {
                    throw new ArgumentException("数据格式错误.");
                }
                Asn1Object root = obj.ToAsn1Object();
                if (!(root is Asn1Sequence))
                {
                    throw new ArgumentException("数据格式错误，根节点应为[SEQUENCE]类型.");
                }
                SESealData eSealData = Utils.GetSequenceValue(typeof(SESealData), root) as SESealData;
                // Element 0 of the root is the seal info, and its DER is kept as eSealInfoData,
                // matching what ToAsn1ESeal encodes with forSigning true.
                eSealData.eSealInfoData = (root as Asn1Sequence)[0].GetDerEncoded();
                return eSealData;
            }
        }

        /// <summary>
        /// 将电子签章数据对象SESSignatureData转换为二进制流
        /// </summary>
        /// <param name="eSSignatureData">电子签章数据对象</param>
        /// <param name="forSigning">true:返回待签名数据,false:返回电子签章数据</param>
        /// <param name="isGBT38540">签名数据结构是否符合GBT38540-2020标准,如果为否,则将签名原文数据和声明强制转换为IA5String</param>
        /// <returns></returns>
        public static byte[] ToAsn1ESSignature(SESSignatureData eSSignatureData, bool forSigning,bool isGBT38540=true)
        {
            // The same four checks run whatever forSigning and isGBT38540 are, so even a full
            // encoding needs toSign, cert and a non-blank algorithm ID.
            if (eSSignatureData == null)
            {
                throw new System.ArgumentNullException("eSSignatureData");
            }
            if (eSSignatureData.toSign == null)
            {
                throw new System.ArgumentNullException("toSign");
            }
            if (eSSignatureData.cert == null)
            {
                throw new System.ArgumentNullException("cert");
            }
            if (string.IsNullOrWhiteSpace(eSSignatureData.signatureAlgID))
            {
                throw new System.ArgumentNullException("signatureAlgID");
            }
            // With forSigning the result is the data to be signed. In the GB/T 38540 layout that
            // is just the TBS_Sign sequence. Otherwise it is a three-element SEQUENCE of TBS_Sign,
            // the certificate as OCTET STRING and the algorithm OID, the same shape
            // ToAsn1ESeal0031 uses for seals.
            if (forSigning)
            {
                if (isGBT38540)
                {
                    return Utils.BuildDerSequence(eSSignatureData.toSign).GetDerEncoded();
                }
                else
                {
                    //非标准
                    Asn1EncodableVector v = new Asn1EncodableVector();
                    //TBS_Sign
                    v.Add(Utils.BuildDerSequence(eSSignatureData.toSign));
                    //签名证书
                    v.Add(Utils.BuildAsn1Encodable(new Asn1NodeAttribute(Asn1Type.Octet_String), eSSignatureData.cert));
                    //签名算法
                    v.Add(Utils.BuildAsn1Encodable(new Asn1NodeAttribute(Asn1Type.Object_Identifier), eSSignatureData.signatureAlgID));
                    return (new DerSequence(v)).GetDerEncoded();
                }
            }
            // Without forSigning the whole signature record is encoded, whatever isGBT38540 is.
            return Utils.BuildDerSequence(eSSignatureData).GetDerEncoded();
        }

        /// <summary>
        /// 将增强签名结构转换成GBT38540规范数据
        /// </summary>
        /// <param name="eSSignatureData"></param>
        /// <returns></returns>
        public static byte[] ToAsn1ESSignature(SESSignatureDataEx eSSignatureData)
        {
            // Runs the same argument checks as the other overload but has no signing mode: it
            // always encodes the whole SESSignatureDataEx.
            if (eSSignatureData == null)
            {
                throw new System.ArgumentNullException("eSSignatureData");
            }
            if (eSSignatureData.toSign == null)
            {
                throw new System.ArgumentNullException("toSign");
            }
            if (eSSignatureData.cert == null)
            {
                throw new System.ArgumentNullException("cert");
            }
            if (string.IsNullOrWhiteSpace(eSSignatureData.signatureAlgID))
            {
                throw new System.ArgumentNullException("signatureAlgID");
            }
            return Utils.BuildDerSequence(eSSignatureData).GetDerEncoded();
        }


        /// <summary>
        /// 将电子签章二进制数据转换为SESSignatureData
        /// </summary>
        /// <param name="asn1SignatureData"></param>
        /// <returns></returns>
        public static SESSignatureData FromAsn1ESSignature(byte[] asn1SignatureData)
        {
            if (asn1SignatureData == null)
            {
                throw new System.ArgumentNullException("asn1SignatureData");
            }
            SESSignatureData eSSignatureData = null;
            // The version is read with isSealData false. Anything other than 4 goes through the
            // V3.1 decoder and TransSignData and returns early, skipping the property-info rewrite
            // below.
            if (GetDataVersion(asn1SignatureData) != 4)
            {
                eSSignatureData = TransSignData(From0031ESSignature(asn1SignatureData));
                return eSSignatureData;
            }
            using (Asn1InputStream s = new Asn1InputStream(asn1SignatureData))
            {
                //读取待解析数据
                Asn1Object obj = s.ReadObject();
                if (obj == null || obj is Asn1Null || obj == DerNull.Instance)
                {
                    throw new ArgumentException("数据格式错误.");
                }
                Asn1Object root = obj.ToAsn1Object();
                if (!(root is Asn1Sequence))
                {
                    throw new ArgumentException("数据格式错误，根节点应为[SEQUENCE]类型.");
                }
                eSSignatureData = Utils.GetSequenceValue(typeof(SESSignatureData), root) as SESSignatureData;
                // toSignData keeps the DER of element 0, the TBS_Sign part that ToAsn1ESignature
                // encodes for signing in the GB/T 38540 layout.
                eSSignatureData.toSignData = (root as Asn1Sequence)[0].GetDerEncoded();
                // The embedded seal is taken as element 1 of the TBS_Sign sequence and its seal
                // info as element 0 of that. The seal info's DER is stored on the nested seal, as
                // FromAsn1ESeal does for a standalone seal. A tree of a different shape ends in an
                // exception here.
                var eSeal = ((root as Asn1Sequence)[0] as Asn1Sequence)[1] as Asn1Sequence;
                byte[] eSealInfoData = eSeal[0].GetDerEncoded();
                eSSignatureData.toSign.eseal.eSealInfoData = eSealInfoData;
            }
            if (eSSignatureData != null)
            {
                // Only a non-blank propertyInfo is rewritten. The rewrite replaces the stored hex
                // or Base64 text with JSON of the decoded TBS_PropertyInfo.
                if (eSSignatureData.toSign != null && !string.IsNullOrWhiteSpace(eSSignatureData.toSign.propertyInfo))
                {
                    try
                    {
                        //如果原文属性信息明文可以直接读取，对time进行一下，否则不变
                        string info = eSSignatureData.toSign.propertyInfo;
                        info = GetTbsPropertyInfo(info);
                        // JavaScriptSerializer writes DateTime values as \/Date(milliseconds)\/,
                        // and each such token becomes local time text; for example \/Date(0)\/ is
                        // 1970-01-01 00:00:00 UTC, shifted to the machine's zone before
                        // formatting. Because the pattern takes digits only, a token with a minus
                        // sign for a date before 1970 is left as it is.
                        info = Regex.Replace(info, @"\\/Date\((\d+)\)\\/", 
                            match =>
                            {
                                // This epoch value has Unspecified kind, which ToLocalTime treats
                                // as UTC.
                                DateTime dt = new DateTime(1970, 1, 1);
                                dt = dt.AddMilliseconds(long.Parse(match.Groups[1].Value));
                                dt = dt.ToLocalTime();
                                return dt.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        );
                        eSSignatureData.toSign.propertyInfo = info;
                    }
                    catch
                    {

                    }
                }
            }
            return eSSignatureData;
        }

        private static string GetTbsPropertyInfo(string pi)
        {
            byte[] res = null;
            // Text made only of hex digits, in either case, and of even length is decoded as hex;
            // anything else is decoded as Base64, which throws FormatException when invalid. A
            // string such as "ABCD" that is valid in both forms is read as hex.
            if (pi.Where(c => !"0123456789ABCDEF".Contains(c.ToString().ToUpper())).Count() == 0 && pi.Length % 2 == 0)
            {
                //按16进制解
                res = new byte[pi.Length / 2];
                int j = 0, i = 0;
                // Two characters make one byte: for "0A1B", j takes the values 0 and 2 and
                // produces the bytes 0x0A and 0x1B.
                while (j < pi.Length)
                {
                    res[i] = Convert.ToByte(pi.Substring(j, 2), 16);
                    j += 2;
                    i++;
                }
            }
            else
            {
                res = Convert.FromBase64String(pi);
            }
            //按ASN.1格式解
            object obj = null;
            using (Asn1InputStream s = new Asn1InputStream(res))
            {
                //读取待解析数据
                Asn1Object o = s.ReadObject();
                if (o == null || o is Asn1Null || o == DerNull.Instance)
                {
                    throw new ArgumentException("数据格式错误.");
                }
                Asn1Object root = o.ToAsn1Object();
                if (!(root is Asn1Sequence))
                {
                    throw new ArgumentException("数据格式错误，根节点应为[SEQUENCE]类型.");
                }
                // The decoded bytes must form a SEQUENCE that maps onto TBS_PropertyInfo, and it
                // is the mapped object, not the raw bytes, that is serialized to JSON.
                obj = Utils.GetSequenceValue(typeof(TBS_PropertyInfo), root);
            }
            if (obj == null)
            {
                throw new Exception("解析文档原文属性失败.");
            }
            //按JSON格式解
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(obj);
        }

        /// <summary>。
        /// 序列化任意可序列化对象为Sequence数据
        /// </summary>
        /// <param name="obj">类对象</param>
        /// <returns></returns>
        public static byte[] ToSequenceData(object obj)
        {
            if (obj == null)
            {
                throw new System.ArgumentNullException("obj");
            }
            Type t = obj.GetType();
            // Only reference types outside the System namespaces are accepted, so string, byte[]
            // and List<T> are all rejected with ArgumentException. The test compares the full type
            // name without regard to case.
            if (!t.IsClass || t.FullName.StartsWith("System.", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("参数类型错误.");
            }
            return Utils.BuildDerSequence(obj).GetDerEncoded();
        }

        /// <summary>
        /// 解析Sequence数据为对象
        /// </summary>
        /// <typeparam name="T">对象类</typeparam>
        /// <param name="asn1SequenceData">Sequence数据</param>
        /// <returns></returns>
        public static T FromSequenceData<T>(byte[] asn1SequenceData) where T : class, new()
        {
            // Generic counterpart of ToSequenceData: one object is read and a non-SEQUENCE root is
            // rejected. If the mapped value is not a T, the as cast returns null rather than
            // throwing.
            if (asn1SequenceData == null)
            {
                throw new System.ArgumentNullException("asn1SequenceData");
            }
            using (Asn1InputStream s = new Asn1InputStream(asn1SequenceData))
            {
                //读取待解析数据
                Asn1Object obj = s.ReadObject();
                if (obj == null || obj is Asn1Null || obj == DerNull.Instance)
                {
                    throw new ArgumentException("数据格式错误.");
                }
                Asn1Object root = obj.ToAsn1Object();
                if (!(root is Asn1Sequence))
                {
                    throw new ArgumentException("数据格式错误，根节点应为[SEQUENCE]类型.");
                }
                return Utils.GetSequenceValue(typeof(T), root) as T;
            }
        }

        /// <summary>
        /// [调试用]将八进制数据格式化
        /// </summary>
        /// <param name="asn1Data"></param>
        /// <returns></returns>
        public static string Asn1DataDump(byte[] asn1Data)
        {
            // Errors are not thrown: the message of any exception is returned in place of the dump
            // text.
            try
            {
                Asn1InputStream aInput = new Asn1InputStream(asn1Data);
                var obj = aInput.ReadObject();
                if (obj == null)
                {
                    throw new Exception("非ASN1结构数据");
                }
                return Asn1Dump.DumpAsString(obj, true, true);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 获取电子印章或电子签章数据版本号
        /// 如果版本小于4，自动校验是否多了mtach之类的扩展内容
        /// </summary>
        /// <param name="sealOrSignData"></param>
        /// <param name="isSealData"></param>
        /// <returns></returns>
        public static int GetDataVersion(byte[] sealOrSignData, bool isSealData = false)
        {
            // Utils.GetDataVersion reports the header version and, through rootNodesCount, a count
            // used below to tell the two layouts apart when the version is 4.
            int version = Utils.GetDataVersion(sealOrSignData, out int rootNodesCount, isSealData);
            if (version == 4)
            {
                //Vid为4时，看是不是3.0数据，以防Ver=04
                if (rootNodesCount < 4)
                {
                    try
                    {
                        if (isSealData)
                        {
                            From0031ESeal(sealOrSignData);
                        }
                        else
                        {
                            From0031ESSignature(sealOrSignData);
                        }
                        version = 4444;
                    }
                    catch
                    {
                        throw new ArgumentException("电子印章或电子签章数据错误，内部版本为4，但无法被解析。");
                    }
                }
                else
                {
                    // With four or more root nodes, a trial mapping onto the current class
                    // validates the data. The mapped result is discarded and only the version 4 is
                    // returned.
                    try
                    {
                        using (Asn1InputStream s = new Asn1InputStream(sealOrSignData))
                        {
                            var root = s.ReadObject()?.ToAsn1Object();
                            if (!(root is Asn1Sequence))
                            {
                                throw new ArgumentException("数据格式错误，根节点应为[SEQUENCE]类型.");
                            }
                            if (isSealData)
                            {
                                Utils.GetSequenceValue(typeof(SESealData), root);
                            }
                            else
                            {
                                Utils.GetSequenceValue(typeof(SESSignatureData), root);
                            }
                        }
                    }
                    catch
                    {
                        throw new ArgumentException("电子印章或电子签章数据错误，内部版本为4，但无法被解析。");
                    }
                }
            }
            // Versions other than 4 are returned unchanged, with no trial parse.
            return version;
        }

        /// <summary>
        ///  将电子印章数据对象SESealData转换为二进制流(V3.1)
        /// </summary>
        /// <param name="eSealData">电子印章数据对象</param>
        /// <param name="forSigning">true:返回待签名数据,false:返回电子印章数据</param>
        /// <returns></returns>
        public static byte[] ToAsn1ESeal0031(SESealData0031 eSealData, bool forSigning)
        {
            if (eSealData == null)
            {
                throw new System.ArgumentNullException("eSealData");
            }
            if (eSealData.eSealInfo == null)
            {
                throw new System.ArgumentNullException("eSealInfo");
            }
            if (eSealData.eSealInfo.header == null)
            {
                throw new System.ArgumentNullException("header");
            }
            if (eSealData.eSealInfo.property == null)
            {
                throw new System.ArgumentNullException("property");
            }
            if (eSealData.eSealInfo.picture == null)
            {
                throw new System.ArgumentNullException("picture");
            }
            // The sign info is needed in both modes because its certificate and algorithm are part
            // of the to-be-signed bytes. signData is checked only for the full encoding, so a
            // record not yet signed can still yield its to-be-signed bytes.
            if (eSealData.signInfo == null || eSealData.signInfo.cert == null || string.IsNullOrWhiteSpace(eSealData.signInfo.signAlgorithm))
            {
                throw new System.ArgumentException("电子印章结构中签名数据无效。");
            }
            if (forSigning)
            {
                // The to-be-signed form is SEQUENCE { seal info, certificate OCTET STRING,
                // algorithm OID }. From0031ESeal rebuilds eSealInfoData in this same three-element
                // order.
                Asn1EncodableVector v = new Asn1EncodableVector();
                //SESealInfo
                v.Add(Utils.BuildDerSequence(eSealData.eSealInfo));
                //Certificate
                v.Add(Utils.BuildAsn1Encodable(new Asn1NodeAttribute(Asn1Type.Octet_String), eSealData.signInfo.cert));
                //sign Algorithm
                v.Add(Utils.BuildAsn1Encodable(new Asn1NodeAttribute(Asn1Type.Object_Identifier), eSealData.signInfo.signAlgorithm));
                return (new DerSequence(v)).GetDerEncoded();
            }
            else
            {
                if (eSealData.signInfo.signData == null)
                {
                    throw new System.ArgumentException("电子印章结构中签名结果数据无效。");
                }
                return Utils.BuildDerSequence(eSealData).GetDerEncoded();
            }
        }

        /// <summary>
        /// 将电子签章数据对象SESSignatureData转换为二进制流（V3.1）
        /// </summary>
        /// <param name="eSSignatureData">电子签章数据对象</param>
        /// <param name="forSigning">true:返回待签名数据,false:返回电子签章数据</param>
        /// <returns></returns>
        public static byte[] ToAsn1ESSignature0031(SESSignatureData0031 eSSignatureData, bool forSigning)
        {
            if (eSSignatureData == null)
            {
                throw new System.ArgumentNullException("eSSignatureData");
            }
            if (eSSignatureData.toSign == null)
            {
                throw new System.ArgumentNullException("toSign");
            }
            // With forSigning only toSign is encoded, and signature is required just for the full
            // record.
            if (forSigning)
            {
                return Utils.BuildDerSequence(eSSignatureData.toSign).GetDerEncoded();
            }
            else
            {
                if (eSSignatureData.signature == null)
                {
                    throw new System.ArgumentNullException("signature");
                }
                return Utils.BuildDerSequence(eSSignatureData).GetDerEncoded();
            }
        }

        /// <summary>
        /// 将电子印章二进制数据转换为SESealData(V3.1)
        /// </summary>
        /// <param name="asn1ESeal"></param>
        /// <returns></returns>
        public static SESealData0031 From0031ESeal(byte[] asn1ESeal)
        {
            using (Asn1InputStream s = new Asn1InputStream(asn1ESeal))
            {
                //读取待解析数据
                Asn1Object obj = s.ReadObject();
                if (obj == null || obj is Asn1Null || obj == DerNull.Instance)
                {
                    throw new ArgumentException("数据格式错误.");
                }
                Asn1Object root = obj.ToAsn1Object();
                if (!(root is Asn1Sequence))
                {
                    throw new ArgumentException("数据格式错误，根节点应为[SEQUENCE]类型.");
                }
                // There is no null check on the input here; a null array reaches the BouncyCastle
                // stream directly.
                SESealData0031 eSealData = Utils.GetSequenceValue(typeof(SESealData0031), root) as SESealData0031;
                Asn1EncodableVector v = new Asn1EncodableVector();
                // eSealInfoData is rebuilt from the tree as SEQUENCE { root[0], root[1][0],
                // root[1][1] }: the seal info plus the first two sign-info elements, the layout
                // ToAsn1ESeal0031 encodes for signing. Elements after index 1 of root[1] are left
                // out.
                v.Add((root as Asn1Sequence)[0]);
                v.Add(((root as Asn1Sequence)[1] as Asn1Sequence)[0]);
                v.Add(((root as Asn1Sequence)[1] as Asn1Sequence)[1]);
                byte[] eSealInfoData = (new DerSequence(v)).GetDerEncoded();
                eSealData.eSealInfoData = eSealInfoData;
                return eSealData;
            }
        }

        /// <summary>
        /// 将电子签章二进制数据转换为SESSignatureData(V3.1)
        /// </summary>
        /// <param name="asn1SignatureData"></param>
        /// <returns></returns>
        public static SESSignatureData0031 From0031ESSignature(byte[] asn1SignatureData)
        {
            if (asn1SignatureData == null)
            {
                throw new System.ArgumentNullException("asn1SignatureData");
            }
            SESSignatureData0031 eSSignatureData = null;
            using (Asn1InputStream s = new Asn1InputStream(asn1SignatureData))
            {
                //读取待解析数据
                Asn1Object obj = s.ReadObject();
                if (obj == null || obj is Asn1Null || obj == DerNull.Instance)
                {
                    throw new ArgumentException("数据格式错误.");
                }
                Asn1Object root = obj.ToAsn1Object();
                if (!(root is Asn1Sequence))
                {
                    throw new ArgumentException("数据格式错误，根节点应为[SEQUENCE]类型.");
                }
                eSSignatureData = Utils.GetSequenceValue(typeof(SESSignatureData0031), root) as SESSignatureData0031;
                // toSignData is the DER of element 0, matching what ToAsn1ESSignature0031 encodes
                // with forSigning true.
                eSSignatureData.toSignData = (root as Asn1Sequence)[0].GetDerEncoded();
                // tbsSign[1] is the embedded seal record and its [1] is the sign-info sequence. The
                // seal's signed bytes are rebuilt in the same three-element layout as
                // From0031ESeal.
                Asn1Sequence tbsSign = (root as Asn1Sequence)[0] as Asn1Sequence;
                Asn1Sequence eSeal = tbsSign[1] as Asn1Sequence;
                Asn1Sequence signInfo = eSeal[1] as Asn1Sequence;
                Asn1EncodableVector v = new Asn1EncodableVector();
                v.Add(eSeal[0]);
                v.Add(signInfo[0]);
                v.Add(signInfo[1]);
                byte[] eSealInfoData = (new DerSequence(v)).GetDerEncoded();
                eSSignatureData.toSign.eseal.eSealInfoData = eSealInfoData;
            }
            return eSSignatureData;
        }

        /// <summary>
        /// 将V3.1版本的电子印章数据转为V4.0版本电子印章数据
        /// </summary>
        /// <param name="sealData0031"></param>
        /// <returns></returns>
        private static SESealData TransSealData(SESealData0031 sealData0031)
        {
            // Builds a new current-version seal from the V3.1 seal. header, picture, esID and
            // extDatas are assigned across as they are. certListType is fixed at 1, the
            // certificate byte arrays are placed in the object list, and a null list stays null.
            // The integral type becomes two-digit text, so 1 gives "01" and 99 gives "99".
            SESealData eSealData = new SESealData();
            eSealData.eSealInfo = new SES_SealInfo()
            {
                esID = sealData0031.eSealInfo.esID,
                extDatas = sealData0031.eSealInfo.extDatas,
                header = sealData0031.eSealInfo.header,
                picture = sealData0031.eSealInfo.picture,
                property = new SES_ESPropertyInfo()
                {
                    certListType = 1,
                    certList = sealData0031.eSealInfo.property.certList?.Select<byte[], object>(c => c)?.ToList(),
                    createDate = sealData0031.eSealInfo.property.createDate,
                    name = sealData0031.eSealInfo.property.name,
                    type = sealData0031.eSealInfo.property.type.ToString("D2"),
                    validStart = sealData0031.eSealInfo.property.validStart,
                    validEnd = sealData0031.eSealInfo.property.validEnd
                }
            };
            // The V3.1 sign-info fields map onto cert, signAlgID and signedValue. eSealInfoData
            // keeps the V3.1 to-be-signed bytes, so it holds the three-element layout rather than
            // the plain seal info that a version-4 decode stores.
            eSealData.cert = sealData0031.signInfo.cert;
            eSealData.signAlgID = sealData0031.signInfo.signAlgorithm;
            eSealData.signedValue = sealData0031.signInfo.signData;
            eSealData.eSealInfoData = sealData0031.eSealInfoData;
            return eSealData;
        }

        /// <summary>
        /// 将V3.1版本的电子签章数据转为V4.0版本电子签章数据
        /// </summary>
        /// <param name="signData0031"></param>
        /// <returns></returns>
        private static SESSignatureData TransSignData(SESSignatureData0031 signData0031)
        {
            // extDatas and timeStamp start as null, and timeInfo is filled below from the V3.1
            // time field.
            SESSignatureData eSSignatureData = new SESSignatureData()
            {
                cert = signData0031.toSign.cert,
                signature = signData0031.signature,
                signatureAlgID = signData0031.toSign.signatureAlgorithm,
                toSign = new TBS_Sign()
                {
                    dataHash = signData0031.toSign.dataHash,
                    eseal = TransSealData(signData0031.toSign.eseal),
                    extDatas = null,
                    propertyInfo = signData0031.toSign.propertyInfo,
                    version = signData0031.toSign.version
                },
                timeStamp = null,
                toSignData = signData0031.toSignData
            };
            // A time field shorter than 50 bytes is read as ASCII date text; a longer one is taken
            // as a timestamp token.
            if (signData0031.toSign.timeInfo.Length < 50)
            {
                string tiStr = Encoding.ASCII.GetString(signData0031.toSign.timeInfo);
                //是时间字符串
                try
                {
                    // Text of at most 13 characters ending in Z is read as UTCTime: the
                    // 11-character YYMMDDhhmmZ form or the 13-character YYMMDDhhmmssZ form.
                    // Longer text goes to the general parse below.
                    if (tiStr.EndsWith("z", StringComparison.OrdinalIgnoreCase) && tiStr.Length <= 13)
                    {
                        DerUtcTime der = new DerUtcTime(tiStr);
                        eSSignatureData.toSign.timeInfo = der.ToDateTime();
                    }
                    else if (tiStr.ToUpper().Contains("GMT"))
                    {
                        // Everything from a '+' onward is dropped before parsing, so "Mon, 15 Mar
                        // 2021 04:30:00 GMT+0800" is parsed as "Mon, 15 Mar 2021 04:30:00 GMT" and
                        // the offset has no effect.
                        if (tiStr.Contains("+"))
                        {
                            tiStr = tiStr.Substring(0, tiStr.IndexOf("+"));
                        }
                        DateTime dt0031 = Convert.ToDateTime(tiStr);
                        if (dt0031.Kind != DateTimeKind.Utc)
                        {
                            dt0031 = dt0031.ToUniversalTime();
                        }
                        eSSignatureData.toSign.timeInfo = dt0031;
                    }
                    else
                    {
                        // Other text is parsed by Convert.ToDateTime under the current culture. A
                        // result not already UTC goes through ToUniversalTime, which treats both
                        // Local and Unspecified values as local time.
                        DateTime dt = Convert.ToDateTime(tiStr);
                        if (dt.Kind != DateTimeKind.Utc)
                        {
                            dt = dt.ToUniversalTime();
                        }
                        eSSignatureData.toSign.timeInfo = dt;
                    }
                }
                catch
                {
                    // Any parse failure in these branches surfaces as a general Exception that
                    // carries the original text.
                    throw new Exception($"签章时间(UTC)无法转换[{tiStr}]。");
                }
            }
            else
            {
                // The raw token is kept in timeStamp and decoded as a CMS ContentInfo into a
                // TimeStampToken, whose GenTime becomes timeInfo. Any failure becomes a general
                // Exception.
                eSSignatureData.timeStamp = signData0031.toSign.timeInfo;
                try
                {
                    using (Asn1InputStream s = new Asn1InputStream(eSSignatureData.timeStamp))
                    {
                        ContentInfo contentInfo = ContentInfo.GetInstance(s.ReadObject());
                        TimeStampToken stampToken = new TimeStampToken(contentInfo);
                        TimeStampTokenInfo info = stampToken.TimeStampInfo;
                        eSSignatureData.toSign.timeInfo = info.GenTime;
                    }
                }
                catch
                {
                    throw new Exception("电子签章的时间戳无法被解析");
                }
            }
            return eSSignatureData;
        }
    }
}
