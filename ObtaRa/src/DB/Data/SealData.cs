/*
 * Row shape for table Log_Seal, the seal used in a signing: AddSealData copies it from an
 * ESealData, decoding the Base64 stamp into SealStamp and replacing SealId with a new time-based
 * id, and GetSealInfo compares SealNotBefore and SealNotAfter with the current time to pick valid
 * or expired seals.
 */
using System;

namespace ObtaRa.DB.Data
{
    /// <summary>
    /// 印章表
    /// </summary>
    [Serializable]
    [Table("Log_Seal")]
    public class SealData
    {
        [Column("", true)]
        public string SealId { get; set; }
        [Column]
        public string SealType { get; set; }
        [Column]
        public string SealConent { get; set; }
        [Column]
        public DateTime SealNotBefore { get; set; }
        [Column]
        public DateTime SealNotAfter { get; set; }
        [Column]
        public string OrganizationId { get; set; }
        [Column]
        public string OrganizationUSCC { get; set; }
        [Column]
        public string OrganizationName { get; set; }
        [Column]
        public string SealStampFormat { get; set; }
        /// <summary>
        /// Width and height are the signing data's seal specification cast to int; AddSignLog also
        /// reads them as millimetres to size the stamp image.
        /// </summary>
        [Column]
        public int SealStampSpecificationWidth { get; set; }
        [Column]
        public int SealStampSpecificationHeight { get; set; }
        [Column]
        public byte[] SealStamp { get; set; }
        [Column]
        public string SealApproveDepartmenName { get; set; }
        [Column]
        public DateTime SealContractTime { get; set; }
        [Column]
        public DateTime SealApproveTime { get; set; }
        [Column]
        public string SealUserName { get; set; }
        [Column]
        public DateTime CreateTime { get; set; }

    }
}
