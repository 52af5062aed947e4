/*
 * Declares a two-string key holder and an enum of seal sign types.
 */
namespace Sign.Data
{
    public class ESealKeyData
    {
        public string SignatureStamp { get; set; }
        public string SignatureStampKey { get; set; }
    }
    /// <summary>
    /// Each member has an explicit number, so stored values keep their meaning if members are
    /// reordered.
    /// </summary>
    public enum SealSignType
    {
        Normal = 0,
        More = 1,
        Saddle = 2,
        HandWrite = 3,
        MoreExpand = 4,
    }
}
