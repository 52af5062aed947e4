using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AppUpdateLib
{
    /// <summary>
    /// 客户端机器信息
    /// </summary>
    internal static class ClientMachine
    {
        /// <summary>
        /// 更新程序的主线程控件
        /// </summary>
        public static Control mainTheadControl;

        /// <summary>
        /// 第一个有物理地址的网卡地址，没有时为空字符串
        /// </summary>
        public static string GetNetworkAdpaterID()
        {
            try
            {
                // Loopback is skipped. Adapters with no physical address give "" and are passed
                // over, and the first match in enumeration order wins.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(a => a.Length > 0) ?? "";
            }
            catch
            {
                // Any failure while listing the adapters yields "", the same result as having no
                // adapter.
                return "";
            }
        }

        public static string GetNetFramework()
        {
            // Uses the Version value under the v4 Full key. When that value is missing, the
            // version of the running runtime is returned instead.
            object release = ReadRegistry(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version");
            return (release ?? Environment.Version).ToString();
        }

        public static string GetIExplorerVersion()
        {
            // svcVersion takes priority over Version. When both are missing the result is "".
            object version = ReadRegistry(@"SOFTWARE\Microsoft\Internet Explorer", "svcVersion") ?? ReadRegistry(@"SOFTWARE\Microsoft\Internet Explorer", "Version");
            return (version ?? "").ToString();
        }

        public static string GetOSVersion()
        {
            return Environment.OSVersion.ToString();
        }

        private static object ReadRegistry(string path, string name)
        {
            try
            {
                // OpenSubKey returns null for a missing key, and access errors are caught, so both
                // cases read as null.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    return key?.GetValue(name);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
