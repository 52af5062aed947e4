/*
 * Builds the signed form body for an update report. ToString turns every public instance property
 * into a URL-encoded name=value pair joined by "&". GetHashValue signs only the TimeStamp.
 * UploadClientInfo fills an instance, appends "&Signature=" and that hash, and posts the result.
 */
using System.Reflection;
using System.Text;

namespace AppUpdateLib
{
    class ReportUpdateData
    {
        /// <summary>
        /// 应用程序名称
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// 版本代码
        /// </summary>
        public string VersionCode { get; set; }

        /// <summary>
        /// 组织机构编码
        /// </summary>
        public string OrganizationId { get; set; }

        /// <summary>
        /// 组织机构名称
        /// </summary>
        public string OrganizationName { get; set; }

        /// <summary>
        /// 区域代码
        /// </summary>
        public string OrganizationRegionId { get; set; }= "000000";

        /// <summary>
        /// 操作系统描述
        /// </summary>
        public string VersionOS { get; set; }

        /// <summary>
        /// .NET框架描述
        /// </summary>
        public string VersionFramework { get; set; }

        /// <summary>
        /// IE版本描述
        /// </summary>
        public string VersionIExplorer { get; set; }

        /// <summary>
        /// 升级是否成功
        /// </summary>
        public bool UpdateSuccess { get; set; }

        /// <summary>
        /// 升级使用时长，单位:秒
        /// </summary>
        public int UpdateUseTime { get; set; }=1;

        /// <summary>
        /// 结果描述
        /// </summary>
        public string UpdateMessage { get; set; }

        /// <summary>
        /// 客户端时间戳，格式:yyyyMMddHHmmss
        /// </summary>
        public string TimeStamp { get; set; }

        /// <summary>
        /// Any public property added to this class automatically becomes another field in the
        /// posted body.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var pro in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Null values are sent as empty fields, so a null UpdateMessage becomes
                // "UpdateMessage=".
                var v = pro.GetValue(this, null) ?? "";

                v = HttpHelper.UrlEncode(v.ToString());

                if (sb.Length == 0)
                {
                    sb.AppendFormat("{0}={1}", pro.Name, v);
                }
                else
                {
                    sb.AppendFormat("&{0}={1}", pro.Name, v);
                }
            }
            return sb.ToString();
        }

        public string GetHashValue()
        {
           // The other fields do not enter the signature; only the timestamp string is signed.
           return HttpHelper.ClientSignature(TimeStamp);
        }
    }
}
