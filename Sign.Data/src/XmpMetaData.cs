/*
 * Serializable seal metadata: organization identity, seal id, content and type name, engraving
 * shop with its time and certificate, validity window and a hash string.
 */
using System;

namespace Sign.Data
{
    [Serializable]
    public class XmpMetaData
    {
        public string OrganizationUSCC { get; set; }
        public string OrganizationName { get; set; }
        public string SealId { get; set; }
        public string SealEngraveShop { get; set; }
        /// <summary>
        /// A DateTime never set stays at DateTime.MinValue rather than null.
        /// </summary>
        public DateTime SealEngraveTime { get; set; }
        public string SealContent { get; set; }
        public string SealTypeName { get; set; }
        public DateTime SealNotBefore { get; set; }
        public DateTime SealNotAfter { get; set; }
        public string SealEngraveShopCert { get; set; }
        /// <summary>
        /// The hash is kept only as a string; nothing here computes or compares it.
        /// </summary>
        public string ESealHash { get; set; }
    }
}
