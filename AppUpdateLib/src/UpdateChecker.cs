/*
 * Checks an update server for a newer version, reports update outcomes, and runs a periodic check
 * that launches the updater executable. CheckNewVersion reads AppUpdateConfig and refreshes its
 * region and organization fields. It then queries the server, or fetches a static .js/.json file,
 * and compares versions and covered regions. StartChecker stores a CheckerParameter in static
 * fields and starts a System.Timers.Timer. On each tick the Elapsed handler runs the check, stops
 * the timer when a newer version exists, and then either starts the updater or asks the callback.
 * The static JSServer flag set during a check also makes UploadClientInfo skip reporting.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace AppUpdateLib
{
    public class UpdateChecker
    {
        /// <summary>
        /// Static, so UploadClientInfo sees the value from the most recent check in this process
        /// that got past config validation.
        /// </summary>
        internal static bool JSServer = false;

        /// <summary>
        /// StartChecker, Timer_Elapsed and StopChecker all use this timer and parameter; Elapsed
        /// runs on a thread-pool thread, not the UI thread.
        /// </summary>
        static System.Timers.Timer timer;
        static CheckerParameter checkerParameter = null;

        /// <summary>
        /// Promotes staged replacements: a ".new" updater executable and a ".new" config file are
        /// moved over the current ones. The old file is deleted first because File.Move throws when
        /// the target exists. Errors are only logged, so the version check goes on.
        /// </summary>
        void CheckSelfUpdate()
        {
            try
            {
                string newExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BranoVex.exe.new");

                string newCfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppUpdateConfig.ConfigFileName + ".new");

                if (File.Exists(newExe))
                {
                    string oldExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BranoVex.exe");
                    if (File.Exists(oldExe)) File.Delete(oldExe);
                    File.Move(newExe, oldExe);
                }

                if (File.Exists(newCfg))
                {
                    string cfgFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,AppUpdateConfig.ConfigFileName);
                    if (File.Exists(cfgFile)) File.Delete(cfgFile);
                    File.Move(newCfg, cfgFile);
                }
            }
            catch(Exception ex)
            {
                FileHelper.WriteErrorLog(ex, "UpdateSelf");
            }
        }

        /// <summary>
        /// Any exception in the steps below becomes Success false carrying the exception message.
        /// Time starts as local now and is replaced by the server's Time once a reply parses.
        /// </summary>
        internal LastVersonCommandResult CheckNewVersion(bool checkSelf, string regionId, string organizationId, string organizationName)
        {
            LastVersonCommandResult result = new LastVersonCommandResult();
            result.Time = DateTime.Now;
            try
            {
                //升级更新程序
                if (checkSelf)  CheckSelfUpdate();

                // Validation runs in order: missing or unreadable config, empty server, then a
                // region shorter than six characters.
                AppUpdateConfig config = AppUpdateConfig.Read();
                if (config == null)
                {
                    throw new Exception("更新配置文件不存在或已损坏.");
                }
                else if (string.IsNullOrEmpty(config.Server))
                {
                    throw new Exception("配置文件错误,更新服务器不应为空.");
                }
                else if (string.IsNullOrEmpty(regionId)||regionId.Length<6)
                {
                    throw new Exception("更新区划编号不能为空且不得少于6位.");
                }

                // A server value ending in ".js" or ".json" counts as a static file URL; it is
                // fetched as-is, with no API path, timestamp or signature.
                JSServer = config.Server.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ||
                    config.Server.EndsWith(".json",StringComparison.OrdinalIgnoreCase); 

                // The region always overrides the stored one, but organization values only
                // override when non-empty; the file is written only if something changed.
                bool changed = false;
                if (config.RegionId != regionId)
                {
                    config.RegionId = regionId;
                    changed = true;
                }
                if (!string.IsNullOrEmpty(organizationId) && config.OrganizationId != organizationId)
                {
                    config.OrganizationId = organizationId;
                    changed = true;
                }
                if (!string.IsNullOrEmpty(organizationName) && config.OrganizationName != organizationName)
                {
                    config.OrganizationName = organizationName;
                    changed = true;
                }
                if (changed)
                {
                    config.Write();
                }

                // Checked after the save, so region and organization changes persist even when
                // updates are disabled.
                if (!config.Enable)
                {
                    result.Success = true;
                    result.HaveNewVersion = false;
                    return result;
                }

                // The 14-digit yyyyMMddHHmmss timestamp and its signature travel in the query
                // string.
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                string signature = HttpHelper.ClientSignature(timestamp);
                string url = config.Server.TrimEnd('/') + "/Api/GetLastVersion?ApplicationName=" + config.ApplicationName +
                    "&TimeStamp=" + timestamp + "&Signature=" + signature;

                if (JSServer) url = config.Server;

                string response = HttpHelper.HttpGet(url);

                // An HTML page here is an error page, not JSON. The message becomes the text from
                // the first "</h1>" onward, or the whole page when that tag is absent or at
                // position 0.
                if (response.Contains("<!DOCTYPE html>"))//服务端未开启,或网络不通,或服务端解决错误
                {
                    throw new Exception(response.IndexOf("</h1>")>0?response.Substring(response.IndexOf("</h1>")):response);
                }

                var lversion = JsonConvert.DeserializeObject<LastVersonCommandResult>(response);

                if (lversion == null)
                {
                    throw new Exception("更新服务器未能正确返回或返回数据错误。");
                }
                // Taken before the Success test, so a server-side failure still carries the
                // server's time.
                result.Time = lversion.Time;

                if (!lversion.Success)
                {
                    throw new Exception(lversion.Message);
                }

                if (lversion.Version == null||string.IsNullOrEmpty(lversion.Version.VersionCode))
                {
                    throw new Exception("更新服务器已返回数据,但版本信息错误。");
                }

                if (!config.ApplicationName.Equals(lversion.Version?.ApplicationName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("服务端应用标识["+lversion.Version?.ApplicationName+"]与本地配置不一致.");
                }

                // A missing local version counts as 0.0.0.1. A malformed version string throws,
                // and the catch below turns that into a failed result.
                Version currentVer = new Version(string.IsNullOrEmpty(config.Version)?"0.0.0.1":config.Version);

                Version lastVer = new Version(lversion.Version.VersionCode);

                //服务器版本小于或等于当前版本
                if (lastVer <= currentVer)
                {
                    result.Success = true;
                    result.HaveNewVersion = false;
                    return result;
                }
                else if (string.IsNullOrEmpty(lversion.Version.CoverRegions) || lversion.Version.CoverRegions.Contains("*"))
                {
                    result = lversion;
                    result.NewVersion = lversion.Version.VersionCode;
                    result.HaveNewVersion = true;
                    result.UpdateImmediately = result.Version.UpdateImmediately;
                    return result;
                }               
               
                // Each comma-separated code has trailing zeros trimmed and matches as a prefix of
                // the caller's region, or when it equals the organization id ignoring case. For
                // example, "330100" trims to "3301", so region "330106" matches and "320106" does
                // not. A code of all zeros trims to empty and matches every region.
                var regions = (lversion.Version.CoverRegions ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                bool ok = false;

                foreach (var code in regions)
                {
                    string _code = code.TrimEnd('0');
                    if (regionId.StartsWith(_code) || code.Equals(organizationId, StringComparison.OrdinalIgnoreCase))
                    {
                        ok = true;
                        break;
                    }
                }

                // Even when no region matches, the result reports Success true, with
                // HaveNewVersion false and an empty NewVersion.
                result = lversion;

                result.HaveNewVersion = ok;
                result.NewVersion = ok? lversion.Version.VersionCode:"";
                result.UpdateImmediately = lversion.Version.UpdateImmediately;
                result.Success = true;
            }
            catch (Exception ex) 
            {
                result.Message = ex.Message;
                result.Success = false;
            }

            return result;
        }

        /// <summary>
        /// Reuses the region and organization already stored in the config and skips promoting
        /// staged files.
        /// </summary>
        internal LastVersonCommandResult CheckNewVersion(AppUpdateConfig config)
        {
            return CheckNewVersion(false, config.RegionId, config.OrganizationId, config.OrganizationName);
        }
        /// <summary>
        /// Public entry point: it promotes staged files first, then copies the outcome into a plain
        /// CommandResult, so the VersonData record is not returned.
        /// </summary>
        public CommandResult CheckNewVersion(string regionId, string organizationId, string organizationName)
        {
            var lastResult = CheckNewVersion(true, regionId, organizationId, organizationName);

            CommandResult result = new CommandResult()
            {
                HaveNewVersion = lastResult.HaveNewVersion,
                Message = lastResult.Message,
                Success = lastResult.Success,
                Time = lastResult.Time,
                NewVersion = lastResult.NewVersion,
                UpdateImmediately = lastResult.UpdateImmediately
            };

           return result;
        }

        /// <summary>
        /// Sends the update outcome and machine details to /Api/ReportUpdate. Success is true when
        /// the server accepts the report, or at once for a static-file server. Server or parse
        /// failures are only logged.
        /// </summary>
        internal static CommandResult UploadClientInfo(bool updateSuccess, string erroInfo, int useTimeMilliseconds, string newVersion)
        {
            CommandResult result = new CommandResult();

            try
            {
                if (JSServer)
                {
                    result.Success = true;
                    return result;
                }

                // Error text is capped at 120 characters before it is encoded into the body.
                if (erroInfo.Length > 120) erroInfo = erroInfo.Substring(0, 120);

                AppUpdateConfig config = AppUpdateConfig.Read();

                // Unset organization id or name fall back to a network adapter id. The region is
                // padded or cut to six characters, so "3301" becomes "330100" and "33010612"
                // becomes "330106". Milliseconds round up to whole seconds, so 1500 gives 2.
                var updateData = new ReportUpdateData()
                {
                    ApplicationName = config.ApplicationName,
                    OrganizationId = string.IsNullOrEmpty(config.OrganizationId) ? ClientMachine.GetNetworkAdpaterID() : config.OrganizationId,
                    OrganizationName = string.IsNullOrEmpty(config.OrganizationName) ? ClientMachine.GetNetworkAdpaterID() : config.OrganizationName,
                    OrganizationRegionId = config.RegionId.PadRight(6, '0').Substring(0, 6),
                    UpdateMessage = erroInfo,
                    UpdateSuccess = updateSuccess,
                    UpdateUseTime = (int)Math.Ceiling(useTimeMilliseconds / 1000f),
                    VersionCode = newVersion,
                    VersionFramework = ClientMachine.GetNetFramework(),
                    VersionIExplorer = ClientMachine.GetIExplorerVersion(),
                    VersionOS = ClientMachine.GetOSVersion(),
                    TimeStamp = DateTime.Now.ToString("yyyyMMddHHmmss")
                };

                string signature = updateData.GetHashValue();

                string url = string.Format("{0}/Api/ReportUpdate", config.Server.TrimEnd('/'));

                string data = updateData.ToString();

                // The signature is appended after the encoded fields and covers only the
                // timestamp.
                data = data + "&Signature=" + signature;

                string response = HttpHelper.HttpPost(url, data);


                // This inner try keeps parse failures apart from request failures, so its log
                // includes the raw server response.
                try
                {
                    var commonResult = JsonConvert.DeserializeObject<CommandResult>(response);
                    if (commonResult == null || !commonResult.Success)
                    {
                        FileHelper.WriteErrorLog(new Exception(response), "UploadClientInfo");
                    }
                    else
                    {
                        result.Success = true;
                    }
                }
                catch (Exception ex)
                {
                    FileHelper.WriteErrorLog(new Exception(ex.Message+"\r\n服务端原始返回信息:"+response), "UploadClientInfo");
                }
            }
            catch (Exception ex) 
            {
                FileHelper.WriteErrorLog(ex, "UploadClientInfo");
            }

            return result;
        }

        /// <summary>
        /// 启动定时检测更新
        /// </summary>
        /// <param name="param">检测参数,其中执行频率单位：分钟</param>
        /// <param name="autoMode">自动更新。true有更新直接升级，false 检测到更新且没有callBack时，询问是否升级</param>
        /// <param name="callBack">回调委托,接收新版本号参数,返回true确认更新,false稍后更新</param>
        public  static void StartChecker(CheckerParameter param,bool autoMode, Predicate<string> callBack)
        {
            // Clears a pending postponed-update flag, so a restarted checker asks the callback
            // again.
            isNextUpdate = false;

            if (param == null)
            {
                throw new ArgumentNullException("param", "更新检测参数");
            }

            param.Verify();

            // The updater executable must exist before the checker starts; each tick checks for it
            // again.
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BranoVex.exe")))
            {
                throw new Exception("未检测到更新执行程序，请重新安装系统。");
            }

            checkerParameter = param;
            checkerParameter.AutoMode = autoMode;
            checkerParameter.CallBack = callBack;

            // The timer is created once and the Elapsed handler attached only once. A restart
            // stops the timer first so the new interval takes effect.
            if (timer == null)
            {
                timer = new System.Timers.Timer();
                timer.AutoReset = true;
                timer.Elapsed += Timer_Elapsed;
            }
            else
            {
                timer.Stop();
            }
          
            // Minutes become milliseconds, so 30 gives 1,800,000. The first check runs after one
            // full interval, not at start.
            timer.Interval =  60 * 1000 * param.Interval;

            timer.Start();
        }

        /// <summary>
        /// 
        /// 更新检测是否在运行
        /// </summary>
        public static bool CheckerRunning
        {
            get {
                // Reads false while a tick has stopped the timer to launch the updater.
                return timer != null && timer.Enabled;            
            }
        }

        /// <summary>
        /// Set when the user postpones an update the server flagged as immediate. On the next tick
        /// that finds a new version, the updater then starts without asking. Only StartChecker
        /// clears it.
        /// </summary>
        static bool isNextUpdate = false;

        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                string updateExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BranoVex.exe");

                if (!File.Exists(updateExe))
                {
                    throw new Exception("未检测到更新执行程序，请重新安装系统。");
                }

                // Uses the public overload, so staged updater and config replacements are promoted
                // before every check.
                CommandResult result = new UpdateChecker().CheckNewVersion(checkerParameter.RegionId, checkerParameter.ClientId, checkerParameter.ClientName);
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }
                else if (result.HaveNewVersion)
                {
                    // Stopping here prevents further ticks while the updater or callback runs.
                    // After a launch, the timer stays stopped until StartChecker runs again or an
                    // exception restarts it.
                    timer.Stop();

                    // In auto mode the callback is only notified, without waiting, and its answer
                    // is ignored; the updater then starts with the AUTOUPDATE argument.
                    if (checkerParameter.AutoMode)
                    {
                        if (checkerParameter.CallBack != null)
                        {
                            GetCallBack(result.NewVersion??"",false);
                        }
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = updateExe,
                            Arguments = " AUTOUPDATE"
                        });

                    }
                    else
                    {
                        // In manual mode with no callback, the updater starts with no arguments.
                        if (checkerParameter.CallBack == null)
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                            {
                                FileName = updateExe
                            });

                        }
                        else if(isNextUpdate || GetCallBack(result.NewVersion,true))
                        {
                            // Reached when an earlier postponement set the flag, in which case the
                            // callback is not asked again, or when the callback returns true.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                            {
                                FileName = updateExe
                            });
                        }
                        else
                        {
                            // A postponed update restarts the timer, so the next check comes one
                            // interval later.
                            timer.Start();

                            if (result.UpdateImmediately)
                            {
                                isNextUpdate = true;
                            }
                        }
                    }

                }
            }
            catch(Exception ex)
            {
                // Any failure restarts a stopped timer, so a failed check or launch does not end
                // periodic checking.
                if (!timer.Enabled)
                {
                    timer.Start();
                }
                FileHelper.WriteErrorLog(ex, "TimerElapsed");
            }
        }

        /// <summary>
        /// 停止定时检测
        /// </summary>
        public static void StopChecker()
        {
            // Keeps the timer and parameters, so a later StartChecker reuses the same timer.
            if(timer!=null) timer.Stop();
        }

        /// <summary>
        /// Runs the callback on a task. With wait true it returns the callback's answer, and Wait
        /// gives it up to one hour before Result waits for completion. With wait false it returns
        /// true at once. An exception thrown by the callback reaches Timer_Elapsed, which logs it.
        /// </summary>
        private static bool GetCallBack(string ver,bool wait)
        {
            Task<bool> task=Task<bool>.Factory.StartNew(() => { return (checkerParameter.CallBack.Invoke(ver)); });

            if (wait)
            {
                task.Wait(3600 * 1000);
                return task.Result;
            }

            return true;
        }
    }
}
