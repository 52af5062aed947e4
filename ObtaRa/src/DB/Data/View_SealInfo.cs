/*
 * Row shape for the combined seal and certificate data searched by GetSealInfo: it repeats the
 * SealData columns and then the CertData columns, renaming the certificate's CreateTime to
 * CertCreateTime so both timestamps fit in one row, and it has no Table attribute of its own.
 */
using System;

namespace ObtaRa.DB.Data
{
    /// <summary>
    /// 用于查询的登记信息
    /// </summary>
    [Serializable]
    public class View_SealInfo
    {
        /// <summary>
        /// SealId and SealType carry no Column attribute, unlike the other properties, yet
        /// GetSealInfo still filters on both by name in its SQL text.
        /// </summary>
        public string SealId { get; set; }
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

        /// <summary>
        /// The Column("", true) marking sits here on the certificate key, where SealData puts it on
        /// SealId.
        /// </summary>
        [Column("", true)]
        public string SealCertificateSN { get; set; }
        [Column]
        public string SealCertificateType { get; set; }
        [Column]
        public string SealCertificateIssuer { get; set; }
        [Column]
        public string SealCertificateSubject { get; set; }
        [Column]
        public DateTime SealCertificateNotBefore { get; set; }
        [Column]
        public DateTime SealCertificateNotAfter { get; set; }
        [Column]
        public byte[] SealCertificate { get; set; }
        /// <summary>
        /// Certificate row creation time, kept apart from the seal's CreateTime, which is the
        /// column GetSealInfo filters by date.
        /// </summary>
        [Column]
        public DateTime CertCreateTime { get; set; }
    }
}
