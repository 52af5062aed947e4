/*
 * Row shape for table Log_Cert, one certificate stored with a seal: AddSealData fills it from a
 * CertificateBase, keeping the raw certificate bytes and the CN parts of issuer and subject,
 * keying it with a random GUID and linking it to its SealData row through SealId.
 */
using System;

namespace ObtaRa.DB.Data
{
    /// <summary>
    /// 证书
    /// </summary>
    [Serializable]
    [Table("Log_Cert")]
    class CertData
    {
        [Column("", true)]
        public string SealCertificateSN { get; set; }
        [Column]
        public string SealId { get; set; }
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
        [Column]
        public DateTime CreateTime { get; set; }
    }
}
