/*
 * Carries client version and client description strings as extension data.
 */
namespace ESealASN1Lib
{
    public class TBS_ExtDatas
    {
        [Asn1Node(Asn1Type.IA5String)]
        public string clientVersion { get; set; }

        [Asn1Node(Asn1Type.UTF8String)]
        public string clientInfo { get; set; }
    }
}
