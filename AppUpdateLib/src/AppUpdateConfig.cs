/*
 * Holds the updater's settings and keeps them in the application's base directory as
 * gzip-compressed XML. Read returns null when the file is missing or cannot be decoded, and logs
 * any failure. Write replaces the whole file and returns false, after logging, if anything throws.
 * The update checker calls Read on every check and calls Write only when the caller's region or
 * organization details differ from the stored ones. ConfigFileName lets the checker find and
 * promote a staged ".new" copy of this file.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Policy;

namespace AppUpdateLib
{
    [Serializable]
    public class AppUpdateConfig
    {
        /// <summary>
        /// Read and Write both join this fixed name to the base directory, so the file is always
        /// found next to the executable, whatever the current working directory is.
        /// </summary>
        private const string ConfigName = "AppUpdateConfig.dll";

        /// <summary>
        /// 检测升级的服务器地址:注意 子项目配置文件。如升级服务器 http://192.168.1.115:1288/
        /// </summary>      
        [System.ComponentModel.Description("更新服务器地址,格式如:http://192.168.1.115:1288")]
        public string Server { get; set; }
        /// <summary>
        /// 客户端窗口上显示的软件名称
        /// </summary>
        [System.ComponentModel.Description("窗口上显示的应用程序的名称")]
        public string ApplicationText { get; set; }

        [System.ComponentModel.Description("当前版本,初始时应与服务器版本小或一致.")]
        public string Version { get; set; }

        [System.ComponentModel.Description("是否启用更新,单机版系统可不启用")]
        public bool Enable { get; set; } = true;



        [System.ComponentModel.Description("应用程序更新标识,不同应用程序更新标识应不同")]
        public string ApplicationName { get; set; }= "";

        [System.ComponentModel.Description("更新区域标识。该标识应由主程序每次检测更新时传入")]
        public string RegionId { get; set; }

        [System.ComponentModel.Description(" 单位名称。该标识应由主程序每次检测更新时传入")]
        public string OrganizationName { get; set; }

        [System.ComponentModel.Description("单位编码。该标识应由主程序每次检测更新时传入.")]
        public string OrganizationId { get; set; }

        [System.ComponentModel.Description("更新成功后启动的主程序名称,XXX.exe。支持配置多个，逗号分隔，应用更新前将检测并关闭。")]
        public string MainApplicationName { get; set; }
        [System.ComponentModel.Description("每次请求下载块的大小,默认4KB")]
        public int DownBlockSize { get; set; } = 4096;


        /// <summary>
        /// 从文件中读取配置
        /// </summary>
        /// <returns></returns>
        internal static AppUpdateConfig Read()
        {
            try
            {
                string cfgFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigName);

                if (File.Exists(cfgFile))
                {
                    // This undoes Write in reverse order: gzip decompress first, then XML
                    // deserialize; the "as" cast yields null if the result is some other type.
                    return BufferHelper.XmlBufferDeserialize(BufferHelper.GzipDecompress(File.ReadAllBytes(cfgFile)), typeof(AppUpdateConfig)) as AppUpdateConfig;
                }
            }
            catch (Exception ex)
            {
                FileHelper.WriteErrorLog(ex, "AppUpdateConfig.Read");
            }
            // Reached both when the file is absent and after a logged failure, so callers see the
            // same null in either case.
            return null;
        }

        /// <summary>
        /// 写入配置到文件
        /// </summary>
        /// <returns></returns>
        internal bool Write()
        {
            try
            {
                string cfgFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigName);
                // XML is produced first and then compressed, matching the order Read expects.
                byte[] data= BufferHelper.GzipCompress(BufferHelper.XmlBufferSerialize(this));

                File.WriteAllBytes(cfgFile, data);

                return true;
            }
            catch (Exception ex)
            {
                FileHelper.WriteErrorLog(ex, "AppUpdateConfig.Write");
            }
            return false;
        }


        internal static string ConfigFileName
        {
            get { return ConfigName; }
        }
    }
}
