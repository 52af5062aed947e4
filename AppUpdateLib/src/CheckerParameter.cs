/*
 * Carries the settings for the periodic update check. StartChecker calls Verify before storing the
 * object, and each timer tick passes RegionId, ClientId and ClientName on as region, organization
 * id and organization name. StartChecker also fills AutoMode and CallBack.
 */
using System;
using System.Security.Policy;

namespace AppUpdateLib
{
    /// <summary>
    /// 定时检测绑定参数
    /// </summary>
    public class CheckerParameter
    {
        /// <summary>
        /// 检测间隔,单位:分钟,不应小于1
        /// </summary>
        public int Interval { get; set; } = 30;

        /// <summary>
        /// 客户端所属区域代码
        /// </summary>
        public string RegionId { get; set; } = "";
        /// <summary>
        /// 客户端ID
        /// </summary>
        public string ClientId { get; set; } = "";
        /// <summary>
        /// 客户端所属名称
        /// </summary>
        public string ClientName { get; set; } = "";

        internal bool AutoMode { get; set; }
        internal Predicate<string> CallBack { get; set; }


        /// <summary>
        /// 
        /// 参数验证
        /// </summary>
        public void Verify()
        {
            // Rules are checked in order and only the first failure is thrown; the interval
            // becomes the timer period in minutes.
            if (Interval < 1)
            {
                throw new ArgumentException("执行间隔不应小于1分钟.");
            }
            else if (string.IsNullOrWhiteSpace(RegionId) || RegionId.Length < 6)
            {
                // Six characters matches the minimum CheckNewVersion enforces; for example "3301"
                // is rejected here.
                throw new ArgumentException("终端所属区域不应为空,且长度不应小于6.");
            }
            else if (string.IsNullOrWhiteSpace(ClientId) || string.IsNullOrWhiteSpace(ClientName))
            {
                throw new ArgumentException("客户端编号或客户端名称不应为空.");
            }
        }
    }
}
