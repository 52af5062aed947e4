/*
 * Starts the updater's Windows Forms UI. It installs a handler that reports unhandled UI-thread
 * exceptions and ends the process, and turns on silent install when any argument contains
 * "AUTOUPDATE". It then runs FrmMain only if this process created the named mutex, so a second
 * copy returns without showing a form.
 */
using AppUpdateLib;
using System;
using System.Windows.Forms;
using System.Threading;


namespace BranoVex
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Registered before any form exists, so exceptions raised on the UI thread during
            // FrmMain's run reach this handler.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);


            #region 检查是否自动更新(静默安装)
            
            //检查是否自动更新(静默安装)
            //如果带有AutoUpdate参数，就开启静默安装
            if (args != null && args.Length > 0)
            {
                foreach (string arg in args)
                {
                    // Upper-cases then matches a substring, so "-autoupdate" or "/AutoUpdate=1"
                    // also qualify.
                    if (arg.ToUpper().Contains("AUTOUPDATE"))
                    {
                        // Set before FrmMain is constructed below, so the form sees it from the
                        // start.
                        FrmMain.AutoUpdate = true;
                        break;
                    }
                }
            }

            #endregion

            #region 防止重复启动

            string appName = string.Empty;

            AppUpdateConfig cfg = AppUpdateConfig.Read();
            if (cfg != null)
            {
                appName = cfg.ApplicationName;
            }

            bool createNew;
            // The mutex name includes the configured application name, so only one updater per
            // application can run at once. If the config is missing, the name is just
            // "BranoVex", shared by all such updaters.
            Mutex mutex = new Mutex(true, "BranoVex" + appName, out createNew);
            if (createNew)
            {
                Application.Run(new FrmMain());
                // Runs only after the form's message loop has ended.
                mutex.ReleaseMutex();
            }
            else
            {
                Application.Exit();
            }
            #endregion
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            MessageBox.Show("更新程序出现异常,异常信息如下     \r\n\r\n" + e.Exception.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Exits with code 0 even after an error.
            Environment.Exit(0);
        }
    }
}
