using System;

namespace Sign.Data
{
    /// <summary>
    /// Authorised-user details read from a seal certificate.
    /// </summary>
    [Serializable]
    public class ESealUserData
    {
        /// <summary>
        /// 印章证书内的授权用户证书颁发机构契字信息。
        /// </summary>
        public string SealUserCertificateAuthority { get; set; }
        /// <summary>
        /// 印章证书内的授权用户密钥算法。
        /// </summary>
        public string SealUserCertificateAlgorithm {get;set;}
        /// <summary>
        /// 印章证书内的授权用户指纹信息。
        /// </summary>
        public string SealUserCertificateThumbprint { get; set; }
    }

    /// <summary>
    /// Key material and identifiers for a seal that can be called remotely. Because the class is
    /// Serializable, binary serialization writes every property, PrivateKey included.
    /// </summary>
    [Serializable]
    public class ESealOnlineData
    {
          
        public string SignatureId { get; set; }
        public string SealId { get; set; }
        public string SealType { get; set; }
        public string SealContent { get; set; }
        public string CertificateData { get; set; }
        public string ActivateData { get; set; }
        /// <summary>
        /// Holds the private key as a plain string, so any copy or serialized form of this object
        /// carries the key with it.
        /// </summary>
        public string PrivateKey { get; set; }
    }
    /// <summary>
    /// Full description of one seal: issuing organisation, authorised person, approval, certificate
    /// and stamp image. Any DateTime left unset reads as DateTime.MinValue, not null. Check for
    /// that value before comparing validity ranges.
    /// </summary>
    [Serializable]
    public class ESealData
    {
        /// <summary>
        /// Kept separate from SealId, so one seal may be linked to different activation records.
        /// </summary>
        public string SealActivateId { get; set; }
        public string OrganizationId { get; set; }
        /// <summary>
        /// 印章组织机构统一社会信用代码。
        /// </summary>
        public string OrganizationUSCC { get; set; }
        /// <summary>
        /// 印章组织机构名称。
        /// </summary>
        public string OrganizationName { get; set; }
        /// <summary>
        /// 印章ID。
        /// </summary>
        public string SealId { get; set; }
        /// <summary>
        /// 印章类型
        /// </summary>
        public string SealType { get; set; }
        /// <summary>
        /// 印章名称。
        /// </summary>
        public string SealContent { get; set; }
        /// <summary>
        /// 印章规格字符串。
        /// </summary>
        public string SealSpecification { get; set; }
        /// <summary>
        /// 印章生成时间。
        /// </summary>
        public DateTime SealNotBefore { get; set; }
        /// <summary>
        /// 印章结束时间。
        /// </summary>
        public DateTime SealNotAfter { get; set; }

        /// <summary>
        /// 印章授权人姓名。
        /// </summary>
        public string SealUserName { get; set; }
        /// <summary>
        /// 印章授权人证件号。
        /// </summary>
        public string SealUserCertNumber { get; set; }
        /// <summary>
        /// 印章授权人电话号码。
        /// </summary>
        public string SealUserMobileNumber { get; set; }
        /// <summary>
        /// 印章是否是备案印章。
        /// </summary>
        public bool SealAuthorize { get; set; }
        /// <summary>
        /// 印章是否可远程唤醒调用。
        /// </summary>
        public bool SealOnline { get; set; }
        /// <summary>
        /// 印章制章契约使用方名称。
        /// </summary>
        public string SealContractShopName { get; set; }
        /// <summary>
        /// 印章制章契约使用方签订时间。
        /// </summary>
        public DateTime SealContractTime { get; set; }
        /// <summary>
        /// 印章制章审批机构名称。
        /// </summary>
        public string SealApproveDepartmenName { get; set; }
        /// <summary>
        /// 印章制章审批时间。
        /// </summary>
        public DateTime SealApproveTime { get; set; }

        /// <summary>
        /// 印章证书内的证书颁发机构契字信息。
        /// </summary>
        public string SealCertificateAuthority { get; set; }
        /// <summary>
        /// 印章证书内的印章证书颁发机构名称。
        /// </summary>
        public string SealCertificateIssuer { get; set; }
        /// <summary>
        /// 印章证书内的印章服务器名称。
        /// </summary>
        public string SealCertificateSubject { get; set; }
        /// <summary>
        /// 印章证书内的密钥算法。
        /// </summary>
        public string SealCertificateAlgorithm { get; set; }
        /// <summary>
        /// 印章证书开始时间。
        /// </summary>
        public DateTime SealCertificateNotBefore { get; set; }
        /// <summary>
        /// 印章证书结束时间。
        /// </summary>
        public DateTime SealCertificateNotAfter { get; set; }
        /// <summary>
        /// 印章证书内的印章指纹信息。
        /// </summary>
        public string SealCertificateThumbprint { get; set; }
        /// <summary>
        /// 印章证书。
        /// </summary>
        public string SealCertificate { get; set; }


        /// <summary>
        /// 印章图片编码。
        /// </summary>
        public string SealStampFormat { get; set; }
        /// <summary>
        /// 印章图片高度。
        /// </summary>
        public int SealStampHeight { get; set; }
        /// <summary>
        /// 印章图片宽度。
        /// </summary>
        public int SealStampWidth { get; set; }
        /// <summary>
        /// 印章图片DPI。
        /// </summary>
        public int SealStampDPI { get; set; }
        /// <summary>
        /// 印章图片大小。
        /// </summary>
        public int SealStampSize { get; set; }
        /// <summary>
        /// 印章图片规格宽（毫米）。
        /// </summary>
        public int SealStampSpecificationWidth { get; set; }
        /// <summary>
        /// 印章图片规格高（毫米）。
        /// </summary>
        public int SealStampSpecificationHeight { get; set; }
        /// <summary>
        /// 印章图片内的印章指纹信息。
        /// </summary>
        public string SealStampThumbprint { get; set; }
        /// <summary>
        /// 印章图片。
        /// </summary>
        public string SealStamp { get; set; }
        /// <summary>
        /// 印章授权用户数据。
        /// </summary>
        public ESealUserData[] SealUsers { get; set; }

        /// <summary>
        /// 印章签名信息。
        /// </summary>
        public string SealSignature { get; set; }
        /// <summary>
        /// 印章签名时间。
        /// </summary>
        public DateTime SealSignatureTime { get; set; }
    }

    /// <summary>
    /// Parsed seal details kept together with the data they were parsed from, so the original form
    /// stays available after parsing.
    /// </summary>
    public class ESealResolveData
    {
        public ESealData SealData { get; set; }
        /// <summary>
        /// The source data as received, not rebuilt from SealData.
        /// </summary>
        public string SealOriginalData { get; set; }
    }
}
