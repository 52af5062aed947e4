/*
 * Converts between annotated model objects and BouncyCastle DER structures, and reads a version
 * number out of encoded seal and signature data. Encoding starts at BuildDerSequence, which walks
 * the public instance properties carrying an Asn1NodeAttribute in the order reflection returns
 * them. It recurses through BuildDerSet, BuildDerSequenceOf and BuildDerSetOf for containers, and
 * hands leaf values to the attribute-driven BuildAsn1Encodable. Decoding in GetSequenceValue walks
 * the same attributed properties in the same order and consumes sequence elements by position, so
 * a model class must declare its properties in encoding order. GetDataVersion checks the root
 * layout and decodes the version node through GetAsn1NodeValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace ESealASN1Lib
{
    internal partial class Utils
    {
        /// <summary>
        /// 获取ASN.1节点到描述属性
        /// </summary>
        /// <param name="pi"></param>
        /// <returns></returns>
        private static Asn1NodeAttribute GetAsn1Attribute(PropertyInfo pi)
        {
            // Matching uses IsInstanceOfType, so attributes derived from Asn1NodeAttribute also
            // count; inherited attributes are not searched. A null result is how both encoding and
            // decoding recognise a property to skip.
            var attrs = pi.GetCustomAttributes(false).Where(c => typeof(Asn1NodeAttribute).IsInstanceOfType(c));
            if (attrs == null || attrs.Count() < 1) return null;
            return attrs.FirstOrDefault() as Asn1NodeAttribute;
        }

        /// <summary>
        /// 构建基础节点
        /// </summary>
        /// <param name="attribute">节点类型</param>
        /// <param name="value">节点对应值</param>
        /// <returns></returns>
        public static Asn1Encodable BuildAsn1Encodable(Asn1NodeAttribute attribute, object value)
        {
            // An absent Optional value yields null with no tag applied. Non-optional nulls fall
            // through to the switch, where most string types become empty strings, Bit_String
            // becomes an empty byte array, Integer fails parsing and Boolean throws on the
            // unboxing cast.
            Asn1Encodable enc = null;
            if (attribute.Optional && value == null)
            {
                return enc;
            }
            switch (attribute.Type)
            {
                case Asn1Type.Sequence:
                case Asn1Type.Sequence_Of:
                    throw new ArgumentException("该方法不支持容器");
                case Asn1Type.Octet_String:
                    // A string is taken as Base64: "AQID" becomes the three bytes 01 02 03, and an
                    // empty or whitespace string becomes a zero-length OCTET STRING. A null value
                    // is neither string nor byte[], so it reaches the type error below.
                    if (value is string)
                    {
                        string b64 = (value ?? "").ToString();
                        if (string.IsNullOrWhiteSpace(b64)) { enc = new DerOctetString(new byte[0]); }
                        else { enc = new DerOctetString(Convert.FromBase64String(b64)); }
                    }
                    else if (value is byte[]) { enc = new DerOctetString((byte[])(value ?? new byte[] { })); }
                    else { throw new ArgumentException("Octet_String标记对应值类型错误，应为Byte[]或Base64字符串."); }
                    break;
                case Asn1Type.Object_Identifier:
                    enc = new DerObjectIdentifier((value ?? "").ToString()); break;
                case Asn1Type.Bit_String:
                    enc = new DerBitString((byte[])(value ?? new byte[] { })); break;
                case Asn1Type.IA5String:
                    enc = new DerIA5String((value ?? "").ToString());break;
                case Asn1Type.Integer:
                    // Parsing the ToString text lets a boxed int, long or short within int range,
                    // or a numeric string, all work: "12" and 12L both give 12, while "3000000000"
                    // fails and throws.
                    int in32 = 0;
                    if (!int.TryParse(( value  ??  "").ToString(), out in32))
                    {
                        throw new ArgumentException(string.Format("{0}不是Integer类型", value));
                    }
                    enc = new DerInteger(in32); 
                    break;
                case Asn1Type.BigInteger:
                    //大整数支持i16进制字符和字节数组
                    if (!(value is string) && !(value is byte[]))
                    {
                        throw new ArgumentException("BigInteger类型对应数据应为十六进制或字节数组");
                    }
                    BigInteger big=null;
                    // The byte array is read as an unsigned big-endian magnitude (sign 1), so {
                    // 0xFF } encodes 255 rather than -1.
                    if (value is byte[])
                    {
                        big = new BigInteger(1, value as byte[]);
                    }
                    else
                    {
                        // Hex text must have an even number of digits: "0F0A" gives 15*256+10 =
                        // 3850, while "F0A" is rejected even though it names the same value.
                        if (value.ToString().Length % 2 != 0)
                        {
                             throw new ArgumentException("BigInteger类型对应数据应为十六进制或字节数组");
                        }
                        big=new BigInteger(value.ToString(), 16);
                    }
                    enc = new DerInteger(big);
                    break;
                case Asn1Type.UTF8String:
                    enc = new DerUtf8String((value ?? "").ToString()); break;
                case Asn1Type.GeneralizedTime:
                    if (value is DateTime)
                    {
                        DateTime time = (DateTime)value;
                        // A Local or Unspecified DateTime is shifted to UTC first; .NET treats
                        // Unspecified as local time here, so the encoded instant depends on the
                        // machine's time zone.
                        if (time.Kind != DateTimeKind.Utc)
                        {
                            time = time.ToUniversalTime();
                        }
                        enc = new DerGeneralizedTime(time);
                    }
                    else
                    {
                        // Any non-DateTime value is passed as text, so it must already be in
                        // GeneralizedTime string form for the constructor to accept it.
                        enc = new DerGeneralizedTime((value ?? "").ToString());
                    }
                    break;
                case Asn1Type.UTCTime:
                    if (value is DateTime)
                    {
                        DateTime time = (DateTime)value;
                        // Works the same way as GeneralizedTime. UTCTime carries only a two-digit
                        // year, so the constructor decides which century the value lands in.
                        if (time.Kind != DateTimeKind.Utc)
                        {
                            time = time.ToUniversalTime();
                        }
                        enc = new DerUtcTime(time);
                    }
                    else
                    {
                        enc = new DerUtcTime((value ?? "").ToString());
                    }
                    break;
                case Asn1Type.PrintableString:
                    enc = new DerPrintableString((value ?? "").ToString()); break;
                case Asn1Type.Boolean:
                    enc = DerBoolean.GetInstance((bool)value);
                    break;
                default:
                    throw new ArgumentException(string.Format("不支持的Asn1Node[{0}]", attribute.Type));
            }
            // The tag is applied after the value is built, and this two-argument DerTaggedObject
            // constructor makes an explicit tag. A negative TagNo therefore throws only after the
            // value has converted successfully.
            if (attribute.TagNo != null)
            {
                if (attribute.TagNo < 0)
                {
                    throw new ArgumentException("Asn1Node.TagNo不应小于零。");
                }
                enc = new DerTaggedObject(attribute.TagNo.Value, enc);
            }
            return enc;
        }
        /// <summary>
        /// 根据对象生成标准ASN.1容器(模型类)
        /// </summary>
        /// <param name="value">模型对象</param>
        /// <returns></returns>
        private static Asn1Encodable BuildAsn1Encodable(object value)
        {
            // Maps items of SEQUENCE OF and SET OF by exact runtime type, with no attribute to
            // guide it. A null item becomes a DER NULL, long and other unlisted types throw, and a
            // DateTime is encoded as given, without the UTC shift the attribute-driven overload
            // applies.
            if (null == value) return DerNull.Instance;
            Type valType = value.GetType();
            if (valType == typeof(string))
            {
                return new DerUtf8String((value ?? "").ToString());
            }
            else if (valType == typeof(byte[]))
            {
                return new DerOctetString((byte[])(value ?? new byte[0]));
            }
            else if (valType == typeof(int))
            {
                return new DerInteger((int)value);
            }
            else if (valType == typeof(DateTime))
            {
                return new DerGeneralizedTime((DateTime)value);
            }
            else if (valType == typeof(bool))
            {
                return DerBoolean.GetInstance((bool)value);
            }
            else
            {
                throw new ArgumentException("不受支持的类型[" + valType.Name + "]。");
            }
        }
        /// <summary>
        /// 根据对象生成标准ASN.1序列(模型类)
        /// </summary>
        /// <param name="obj">模型对象</param>
        /// <returns></returns>
        public static DerSequence BuildDerSequence(object obj)
        {
            // A null model cannot become a sequence. Optional null properties never get here,
            // because the caller skips them before recursing.
            if (null == obj)
            {
                throw new ArgumentNullException("obj", "若该项可为Null,请增加Optional标记并设置为true。");
            }
            Type objType = obj.GetType();
            // The check goes by namespace prefix, so string, int, List<T> and any other System.*
            // type is refused as a model, even inside a Sequence property.
            if (objType.FullName.StartsWith("System."))
            {
                throw new ArgumentException("Sequence仅支持模型类");
            }
            Asn1EncodableVector derObjs = new Asn1EncodableVector();
            // Properties without the attribute are ignored entirely. An Optional property that is
            // null emits no element at all, so decoding can only treat missing optionals as
            // trailing.
            foreach (var prop in objType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                object val = prop.GetValue(obj, null);
                Asn1NodeAttribute asn1Attr = GetAsn1Attribute(prop);
                if (null == asn1Attr) continue;
                if (asn1Attr.Optional && val == null) continue;
                // A byte[] on a Sequence or Set property is parsed as ready-made DER and embedded
                // unchanged. For Set this bypasses BuildDerSet, so the bytes are not wrapped in a
                // SET.
                if (asn1Attr.Type == Asn1Type.Sequence || asn1Attr.Type == Asn1Type.Set)
                {
                    Asn1Encodable seq;
                    var bt = val as byte[];
                    if (null != bt) { seq = Asn1Object.FromByteArray(bt); }
                    else
                    {
                        //Sequence内 允许 byte[]直接保存。
                        seq = asn1Attr.Type == Asn1Type.Sequence
                            ? BuildDerSequence(val)
                            : BuildDerSet(val);
                    }
                    // An explicit tag wraps the whole container. The decoder unwraps it whenever
                    // the attribute has a TagNo, without comparing tag numbers.
                    if (asn1Attr.TagNo != null)
                    {
                        derObjs.Add(new DerTaggedObject(asn1Attr.TagNo.Value, seq));
                    }
                    else
                    {
                        derObjs.Add(seq);
                    }
                }
                else if (asn1Attr.Type == Asn1Type.Sequence_Of || asn1Attr.Type == Asn1Type.Set_Of)
                {
                    // Set_Of produces a SEQUENCE whose items are each wrapped in a one-element
                    // SET, not a DER SET of the items.
                    if (val is Array || val is IList)
                    {
                        DerSequence seqOf = asn1Attr.Type == Asn1Type.Sequence_Of
                            ? BuildDerSequenceOf(val)
                            : BuildDerSetOf(val);

                        // Empty collections give null; an Optional property is then left out.
                        if (null == seqOf && !asn1Attr.Optional)
                        {
                            throw new ArgumentException("[" + prop.Name + "]上Optional标记为false时数据项不应为空。");
                        }
                        // Reached only for an Optional property with an empty collection, which
                        // emits nothing.
                        if (null == seqOf) continue;

                        if (null != asn1Attr.TagNo)
                        {
                            DerTaggedObject tagObj = new DerTaggedObject(asn1Attr.TagNo.Value, seqOf);

                            derObjs.Add(tagObj);
                        }
                        else
                        {
                            derObjs.Add(seqOf);
                        }
                    }
                    else
                    {
                        throw new ArgumentException("[" + prop.Name + "]该项标记与值不匹配，应为集合。");
                    }
                }
                else
                {
                    // Every remaining type goes to the leaf builder, which applies the property's
                    // own tag. Optional nulls were filtered out above, so a null never enters the
                    // vector from here.
                    derObjs.Add(BuildAsn1Encodable(asn1Attr, val));
                }
            }
            return new DerSequence(derObjs);
        }
        /// <summary>
        /// 根据对象生成标准ASN.1集合(模型类，Set_Of内部元素)
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static DerSet BuildDerSet(object obj)
        {
            // A Set holds exactly one element: either parsed DER from a byte[] or the model's
            // sequence. This matches GetSequenceValue, which reads only the first element of a
            // SET.
            if (null == obj)
            {
                throw new ArgumentNullException("obj", "Set内容不用为null."); 
            }
            if (obj is byte[])
            {
                return new DerSet(Asn1Object.FromByteArray(obj as byte[]));
            }
            return new DerSet(BuildDerSequence(obj));
        }
        /// <summary>
        /// 根据对象集合生成标准ASN.1序列的序列(模型类数组或List)
        /// </summary>
        /// <param name="seqOfObj">对象数组或对象列表，若为数据节点类型(系统类型)，则直接转为标准节点。</param>
        /// <returns></returns>
        private static DerSequence BuildDerSequenceOf(object seqOfObj)
        {
            // A byte[] passes this check because it is an Array; it is then parsed as an encoded
            // collection. The cast requires the parsed object to be a DerSequence and throws
            // InvalidCastException otherwise.
            if (!(seqOfObj is Array) && !(seqOfObj is IList))
            {
                throw new ArgumentException("SequenceOf仅支持数组或集合", "seqOfObj");
            }
            if (seqOfObj is byte[])
            {
                return (DerSequence)Asn1Object.FromByteArray(seqOfObj as byte[]);
            } 
            IList list = seqOfObj as IList;
            // An empty collection returns null rather than an empty SEQUENCE, so the calling
            // property either throws or is omitted, depending on Optional.
            if (0 == list.Count) return null;
            Asn1EncodableVector objs = new Asn1EncodableVector();
            // A null item is kept as a DER NULL and still takes a position. When decoding, null
            // and Asn1Null entries are skipped, so that position is lost on the way back.
            foreach (var item in list)
            {
                // System types and null items become single nodes via the value-type mapping;
                // other items are encoded as model sequences.
                if (null == item || item.GetType().FullName.StartsWith("System."))
                {
                    objs.Add(BuildAsn1Encodable( item));
                }
                else
                {
                    objs.Add(BuildDerSequence(item));
                }
            }
            return new DerSequence(objs);
        }
        /// <summary>
        /// 把对象集合生成ASN标准集合的集合，对象中的null项会被忽略(模型类数组或类型列表)
        /// </summary>
        /// <param name="setOfObj"></param>
        /// <returns></returns>
        private static DerSequence BuildDerSetOf(object setOfObj)
        {
            if (!(setOfObj is Array) && !(setOfObj is IList))
            {
                throw new ArgumentException("SetOf仅支持数组或集合", "setOfObj");
            }
            if (setOfObj is byte[])
            {
                // Same byte[] shortcut as SequenceOf: pre-encoded bytes are used as the whole
                // collection, with no per-item SET wrapping.
                return (DerSequence)Asn1Object.FromByteArray(setOfObj as byte[]);
            }
            IList list = setOfObj as IList;
            if (0 == list.Count) return null;
            Asn1EncodableVector objs = new Asn1EncodableVector();
            foreach (var item in list)
            {
                // Null items are dropped here, unlike SequenceOf, so the encoded item count can be
                // smaller than the list count.
                if (null == item) continue;
                Asn1Encodable setObj;
                if (item.GetType().FullName.StartsWith("System."))
                {
                    setObj = BuildAsn1Encodable(item);
                }
                else
                {
                    setObj = BuildDerSequence(item);
                }
                // Each non-null item gets its own SET: two models encode as SEQUENCE { SET {
                // SEQUENCE }, SET { SEQUENCE } }.
                objs.Add(new DerSet(setObj));
            }
            return new DerSequence(objs);
        }

        /// <summary>
        /// Decodes one sequence into a new instance of type, which therefore needs a public
        /// parameterless constructor. Elements are matched positionally to attributed properties,
        /// and the method calls itself for nested models.
        /// </summary>
        public static object GetSequenceValue(Type type, Asn1Object asn1Object)
        {
            if (!(asn1Object is Asn1Sequence))
            {
                throw new ArgumentException("仅支持序列容器", "asn1Object");
            }
            if (null == type)
            {
                throw new ArgumentNullException("type");
            }
            object retVal = Activator.CreateInstance(type);
            Asn1Sequence seq = (Asn1Sequence)asn1Object;


            var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Only too many elements is an error here. Fewer elements are accepted, and the
            // properties left over must be Optional.
            if (props.Count(c => GetAsn1Attribute(c) != null) < seq.Count)
            {
                throw new InvalidOperationException("类型[" + type.FullName + "]中属性数量与序列节点数量不匹配");
            }
            // seqIndex moves forward only when a property consumes an element. An Optional
            // property is treated as absent only once the elements run out, so a model with an
            // optional in the middle lines up only when that optional is present.
            int seqIndex = 0;
            foreach (var prop in props)
            {
                var attr = GetAsn1Attribute(prop);
                if (null == attr) continue;
                if (seqIndex == seq.Count)
                {
                    // Once the elements are used up, each remaining non-optional property raises
                    // InvalidFilterCriteriaException.
                    if (!attr.Optional) throw new InvalidFilterCriteriaException("数据格式错误，未检测到[" + prop.PropertyType.FullName + "]对应的数据。");
                    continue;
                }

                var nodeObj = seq[seqIndex].ToAsn1Object();

                if (attr.TagNo.HasValue)
                {
                    // For any TagNo, the tagged wrapper is removed and its inner object decoded.
                    // The tag number in the data is not checked against TagNo.
                    nodeObj = Asn1TaggedObject.GetInstance(nodeObj).GetObject();
                }

                // A SET is replaced by its first element, which mirrors BuildDerSet writing
                // exactly one element. Any further elements are ignored, and an empty SET throws.
                if (nodeObj is Asn1Set)
                {
                    var set = Asn1Set.GetInstance(nodeObj).GetEnumerator();
                    if (set.MoveNext())
                    {
                        nodeObj = (Asn1Object)set.Current;
                    }
                    else
                    {
                        throw new Exception(prop.Name + "的数据无法被解析.");
                    }
                }

                if (nodeObj is Asn1Sequence)
                {
                    if (attr.Type == Asn1Type.Sequence || attr.Type == Asn1Type.Set)
                    {
                        //属性是一个集合
                        object val = GetSequenceValue(prop.PropertyType, nodeObj);
                        prop.SetValue(retVal, val, null);
                    }
                    else if (attr.Type == Asn1Type.Sequence_Of || attr.Type == Asn1Type.Set_Of)
                    {
                        // A byte[] property keeps the collection's raw DER encoding instead of
                        // decoding its items, and symmetrically is accepted back by the byte[]
                        // shortcut when encoding.
                        if (prop.PropertyType == typeof(byte[]))
                        {
                            prop.SetValue(retVal, nodeObj.GetDerEncoded(), null);
                            seqIndex++;
                            continue;
                        }
                        //属性为一个集合列表(Array)
                        #region 集合列表
                        // An array has no parameterless constructor: its items are collected in an
                        // ArrayList and copied into an array of its element type at the end.
                        IList list = prop.PropertyType.IsArray ? new ArrayList() : prop.PropertyType.Assembly.CreateInstance(prop.PropertyType.FullName) as IList;
                        // The item type comes from the first generic argument, the array element
                        // type, or object. An object property collects into List<object>, whose
                        // items may be models or text dumps.
                        var itemType = (Type)null;
                        if (prop.PropertyType.IsGenericType)
                        {
                            itemType = prop.PropertyType.GetGenericArguments()[0];
                        }
                        else if (prop.PropertyType.IsArray)
                        {
                            itemType = prop.PropertyType.GetElementType();
                        }
                        else if (prop.PropertyType.FullName.Equals("System.Object", StringComparison.OrdinalIgnoreCase))
                        {
                            //类型为对象(包括模型对象)，集合和对象皆可。
                            //当对象是集合时，属性值按item提取。
                            //当属性值为基础类型toString
                            itemType = prop.PropertyType;
                            list = new List<object>();
                        }
                        else
                        {
                            throw new InvalidOperationException("类型[" + prop.PropertyType.FullName + "]不支持ASN1序列集合.");
                        }
                        //  检查Choice标识，如有匹配则切换类型
                        if (attr.ChoiceTypes != null && attr.ChoiceTypes.Length > 0)
                        {
                            var objSeqOf = ((Asn1Sequence)nodeObj)[0];
                            if (objSeqOf is Asn1Sequence)
                            {
                                var choiceType = attr.ChoiceTypes
                                            .Where(c => c.GetProperties(BindingFlags.Instance | BindingFlags.Public).Length
                                            == ((Asn1Sequence)objSeqOf).Count)
                                            .FirstOrDefault();

                                if (choiceType != null) { itemType = choiceType; }
                            }
                        }

                        foreach (Asn1Encodable sequenceObj in (Asn1Sequence)nodeObj)
                        {
                            #region 遍历子集
                            // Null and NULL entries are skipped, so DER NULLs written for null
                            // SequenceOf items disappear on decoding.
                            if (sequenceObj == null || sequenceObj is Asn1Null) { continue; }
                            Asn1Encodable tempObj = sequenceObj;
                            object listEntity = null;
                            if (tempObj is Asn1Sequence || tempObj is Asn1Set)
                            {
                                if (tempObj is Asn1Set)
                                {
                                    // Set_Of items are single-element SETs; the first element is
                                    // taken, as for top-level SET nodes.
                                    var set = Asn1Set.GetInstance(tempObj).GetEnumerator();
                                    set.MoveNext();
                                    tempObj = (Asn1Object)set.Current;
                                }
                                if (itemType.FullName.Equals("System.Object", StringComparison.OrdinalIgnoreCase))
                                {
                                    // This special case holds only for a property named extDatas
                                    // on a reflected type whose name contains TBS_Sign. A
                                    // two-element sequence whose children are both ASN.1 strings
                                    // is decoded as TBS_ExtDatas; any other shape falls through to
                                    // the text dump.
                                    if (prop.Name == "extDatas" && prop.ReflectedType.FullName.Contains("TBS_Sign"))
                                    {
                                        Asn1Sequence extDatas = tempObj as Asn1Sequence;
                                        if (extDatas.Count == 2)
                                        {
                                            bool isExtData = true;
                                            var exts = extDatas.GetEnumerator();
                                            while (exts.MoveNext())
                                            {
                                                isExtData = isExtData && exts.Current is IAsn1String;
                                            }
                                            if (isExtData)
                                            {
                                                //TBS_SIGN下 除 extDatas外，还有一个 extDatas 为 SEQUENCE { SEQUENCE } 的节点，该值类型尚未明确
                                                listEntity = GetSequenceValue(typeof(TBS_ExtDatas), tempObj.ToAsn1Object());
                                                if (listEntity == null) { continue; }
                                                list.Add(listEntity);
                                                continue;
                                            }
                                        }
                                    }
                                    // Any other item is kept as a text dump of itself.
                                    listEntity = Asn1Dump.DumpAsString(tempObj, true, true);
                                }
                                else if (itemType.FullName.Contains("SES_ExtData") && itemType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Length > (tempObj as Asn1Sequence).Count)
                                {
                                    //国密签章中ExtDatas/extDataItem在 定义上应为SEQUENCE OF SEQUENCE { OBJECT IDENTIFIER, BOOLEAN Optional, OCTET STRING } ，实际应用中不符合规范
                                    SES_ExtData ext = new SES_ExtData();
                                    var seqEnum = (tempObj as Asn1Sequence).GetEnumerator();
                                    while (seqEnum.MoveNext())
                                    {
                                        // Children are placed by the runtime type of the decoded
                                        // value: a string goes to extnID, a bool to critical and a
                                        // byte[] to extnValue. Given { OID, OCTET STRING },
                                        // critical keeps its default of false.
                                        var obj = GetAsn1NodeValue(seqEnum.Current as Asn1Object, attr.Type, prop.PropertyType);
                                        if (null == obj) { continue; }
                                        if (obj is string) { ext.extnID = obj.ToString(); continue; }
                                        if (obj is bool) { ext.critical = (bool)obj; continue; }
                                        if (obj is byte[]) { ext.extnValue = (byte[])obj; continue; }
                                        // Any other kind of child discards what was gathered so
                                        // far and keeps only a text dump of the whole item in
                                        // extnID.
                                        ext = new SES_ExtData { extnID = Asn1Dump.DumpAsString(tempObj, true, true) };
                                        break;
                                    }
                                    listEntity = ext;
                                }
                                else
                                {
                                    listEntity = GetSequenceValue(itemType, tempObj.ToAsn1Object());
                                }
                            }
                            else
                            {
                                // Primitive items are decoded with the collection's own attribute
                                // type and the collection property type, not with the item type.
                                listEntity = GetAsn1NodeValue(sequenceObj.ToAsn1Object(), attr.Type, prop.PropertyType);
                            }
                            if (listEntity != null) list.Add(listEntity);
                            #endregion
                        }

                        // With no items decoded, the property keeps its default value. Array
                        // properties are built from the ArrayList with the real element type, so a
                        // decoded item of the wrong type makes ToArray throw.
                        if (list.Count > 0)
                        {
                            prop.SetValue(retVal, prop.PropertyType.IsArray ? ((ArrayList)list).ToArray(prop.PropertyType.GetElementType()) : list, null);
                        }

                        #endregion
                    }
                    else if (attr.Type == Asn1Type.Object_Identifier)
                    {
                        #region  SignatureAlgorithm为TBSCertList内嵌字段，且为SEQUENCE结构。
                        // An Object_Identifier attribute on a SEQUENCE node is read as an
                        // AlgorithmIdentifier: only the OID string is stored, and any algorithm
                        // parameters are dropped.
                        AlgorithmIdentifier algorithmId = AlgorithmIdentifier.GetInstance(nodeObj);
                        prop.SetValue(retVal, algorithmId.Algorithm.Id, null);
                        #endregion
                    }
                    else
                    {
                        throw new InvalidCastException("无法解析序列[" + nodeObj.GetType().Name + "].");
                    }
                }
                else
                {
                    #region 属性不是集合，类型是节点类型
                    // A decoded value whose type differs from the property type is converted with
                    // Convert.ChangeType, so an int node fits a long property. Types that are not
                    // IConvertible throw, while a null value is assigned as is.
                    object val = GetAsn1NodeValue(nodeObj, attr.Type, prop.PropertyType);
                    if (val != null)
                    {
                        if (val.GetType() != prop.PropertyType)
                        {
                            val = Convert.ChangeType(val, prop.PropertyType);
                        }
                    }
                    prop.SetValue(retVal, val, null);
                    #endregion
                }
                seqIndex++;
            }
            return retVal;
        }

        /// <summary>
        /// 获取ASN.1数据的版本号
        /// </summary>
        /// <param name="data"></param>
        /// <param name="rootNodesCount">返回根节点的项目数。</param>
        /// <param name="isSeal">是否印章数据</param>
        /// <returns></returns>
        public static int GetDataVersion(byte[] data, out int rootNodesCount,bool isSeal=false)
        {
            int ver = 0;
            int sealNodesCount;
            try
            {
                // Only the first object in data is read, and anything after it is not examined.
                using (Asn1InputStream ais = new Asn1InputStream(data))
                {
                    Asn1Object root = ais.ReadObject();
                    if (null == root || root is Asn1Null)
                        throw new ArgumentException("数据格式错误.");
                    root = root.ToAsn1Object();
                    if (!(root is Asn1Sequence))
                        throw new ArgumentException("数据格式错误，根节点应为[SEQUENCE]类型.");
                    Asn1Sequence rootSeq = root as Asn1Sequence;
                    // Both layouts require the root's first child to be a sequence, and
                    // rootNodesCount reports how many children the root has.
                    Asn1Object firstNode = rootSeq[0].ToAsn1Object();
                    if (!(firstNode is Asn1Sequence))
                        throw new ArgumentException("数据格式错误.");
                    rootNodesCount = rootSeq.Count;
                    var versionNode = (firstNode as Asn1Sequence)[0].ToAsn1Object();
                    if (isSeal)
                    {
                        // Seal layout: the first child begins with a header sequence whose first
                        // element must decode to the text "ES" (case-insensitive), and whose
                        // second element is the version.
                        if (!(versionNode is Asn1Sequence)) throw new ArgumentException("数据格式错误.");
                        var verTypeObj = GetAsn1NodeValue((versionNode as Asn1Sequence)[0].ToAsn1Object());
                        if (!"ES".Equals((verTypeObj ?? "").ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new ArgumentException("数据格式错误,无ES头标识.");
                        }
                        versionNode = (versionNode as Asn1Sequence)[1].ToAsn1Object();
                    }
                    else
                    {
                        // Signature layout: the version is the first child's first element, and
                        // the first child's second element is re-encoded and checked as a seal.
                        // Its version and node count are discarded, but a malformed seal still
                        // makes this call fail.
                        GetDataVersion((firstNode as Asn1Sequence)[1].ToAsn1Object().GetDerEncoded(), out sealNodesCount,true);
                    }
                    object versionValue = GetAsn1NodeValue(versionNode);
                    // The version node must decode to an int; any other result, including null, is
                    // a format error.
                    if (null == versionValue || !(versionValue is int)) throw new ArgumentException("数据格式错误.");
                    ver = (int)versionValue;
                }
                return ver;
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception whose message is prefixed with
                // the seal or signature label. The original exception type and stack are lost, and
                // a failing nested seal check carries both prefixes.
                throw new Exception((isSeal?"电子印章":"电子签章") + ex.Message);
            }
        }



    }
}
