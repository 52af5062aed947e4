/*
 * Checks for a newer version on a thread-pool thread, shows the release notes, waits until
 * conflicting programs are closed, downloads the update package and, once it has arrived, unpacks
 * it into the application folder, saves the new version, reports the result to the server and
 * starts the main program again. The config read in the constructor, and the commandResult and
 * downLoader set by OnCheckUpdate, are shared by the button handler and the download event
 * handlers. Worker-thread code reaches the controls only through Invoke, either directly or via
 * ShowTips and ShowBox. The static AutoUpdate flag switches between a silent run that only writes
 * logs and an interactive run with dialogs and an apply button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AppUpdateLib;
using System.Threading;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

namespace BranoVex
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// true：表示自动更新，不需要用户操作；false：表示手动更新
        /// </summary>
        public static bool AutoUpdate = false;

        /// <summary>
        /// The form has no border style, so FrmMain_Paint draws a one-pixel frame in this colour,
        /// which is the same RGB as the title panel.
        /// </summary>
        private Color borderColor = Color.FromArgb(107, 157, 228);
        /// <summary>
        /// Read once in the constructor. When it is null, OnCheckUpdate exits the application and
        /// the apply handler refuses to run.
        /// </summary>
        private AppUpdateConfig config;

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the click as a press on a
        /// caption bar and start its own window-drag loop.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;
        [System.Runtime.InteropServices.DllImport("user32.dll")]

        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]

        private static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        /// <summary>
        /// AutoUpdate is read here, so it has to be set before the form is constructed. In that
        /// mode the window starts minimized and hidden from the taskbar.
        /// </summary>
        public FrmMain()
        {
            InitializeComponent();
            config = AppUpdateConfig.Read();
            if (AutoUpdate)
            {
                this.WindowState = FormWindowState.Minimized;
                this.ShowInTaskbar = false;
                this.Hide();
            }
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            ClientMachine.mainTheadControl = labTitle;
            this.Text = labTitle.Text = (string.IsNullOrEmpty(config?.ApplicationText??"") ? "客户端系统更新" : (config?.ApplicationText ?? "") + "更新") + ' ' + "V" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The hover background is white at alpha 50 and the pressed background is white at
            // alpha 100, both drawn over the blue title bar.
            wimgBtnMin.BackImageOver = GetButtonBackImage(wimgBtnMin.Width, wimgBtnMin.Height, Color.White, 50);
            wimgBtnMin.BackImageDown = GetButtonBackImage(wimgBtnMin.Width, wimgBtnMin.Height, Color.White, 100);

            // The apply button stays hidden until the download completes, and the notes browser
            // stays hidden until a new version is found.
            wimgBtnComplete.Visible = false;
            webContentShow.Visible = false;
            if (config == null)
            {
                MessageBox.Show("无法更新系统，更新配置文件丢失或已损坏！", "系统", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            ThreadPool.QueueUserWorkItem(new WaitCallback(OnCheckUpdate));
        }

        /// <summary>
        /// Returns a new w×h 32-bit ARGB bitmap filled with one translucent colour. The caller
        /// keeps the bitmap, since it is assigned to a button and not disposed here.
        /// </summary>
        private Bitmap GetButtonBackImage(int w, int h, Color color, int alpha)
        {
            Bitmap backImage = new Bitmap(w, h, PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(backImage))
            {
                g.Clear(Color.FromArgb(alpha, color));
            }
            return backImage;
        }

        // 左键拖动标题栏时改变窗体位置,这个是重点,必须的
        private void panelTitle_MouseDown(object sender, MouseEventArgs e)
        {
            // Releasing the capture that the control took on MouseDown lets the synthetic caption
            // press that follows hand the drag over to Windows. The panel, the label and the icon
            // all share this handler.
            ReleaseCapture(); //把鼠标（控制权？）释放

            SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);// 发送标题栏的鼠标左键按下的消息 
        }

        private void FrmMain_Paint(object sender, PaintEventArgs e)
        {
            ControlPaint.DrawBorder(e.Graphics, this.ClientRectangle, borderColor, ButtonBorderStyle.Solid);
        }

        //最小化
        private void wimgBtnMin_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Runs after a user click, or is called directly with null arguments from
        /// DownLoader_DownComplete in auto mode, on the UI thread either way. The early returns
        /// leave the form open. After a successful apply or a caught exception, execution falls
        /// through to Application.Exit.
        /// </summary>
        private void wimgBtnComplete_Click(object sender, EventArgs e)
        {
            wimgBtnComplete.Enabled = false;
            try
            {
                if (config == null)
                {
                    if (!AutoUpdate)
                    {
                        MessageBox.Show("配置文件错误！", "更新系统", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return;
                }
                if (this.downLoader == null)
                {
                    if (!AutoUpdate)
                    {
                        MessageBox.Show("更新连接未被初始化，请重新启动系统！", "更新系统", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return;
                }
                // MainApplicationName is a comma list. With "a.exe,b.exe" and ApplicationText "T",
                // CheckProcess gets "a.exe T" and "b.exe T". The first entry is also the program
                // that is relaunched afterwards.
                string[] runProcess = config.MainApplicationName.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                List<string> runningProcesses = FileHelper.CheckProcess(AutoUpdate, runProcess.Select(c => c + " " + config.ApplicationText).ToArray());
                if (runningProcesses.Count > 0)
                {
                    MessageBox.Show(string.Format("请先关闭以下程序，再应用更新。\r\n{0}", string.Join("\r\n", runningProcesses.ToArray())), "更新系统", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The files are extracted before the version is saved, so a failed extraction
                // throws into the catch block before config records the new version code.
                UseUpdate();
                config.Version = this.commandResult.Version.VersionCode;
                config.Write();

                //上传更新成功信息到服务器
                UpdateChecker.UploadClientInfo(true, "", this.downLoader.UseTime, config.Version);

                if (!AutoUpdate)
                {
                    MessageBox.Show("更新应用成功！", "更新系统", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // The relaunch runs on a pool thread and any start failure is ignored.
                // Application.Exit then closes the updater while the main program starts.
                string filePath = Path.Combine(Application.StartupPath, runProcess[0]);
                if (File.Exists(filePath))
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback((object obj) =>
                    {
                        try
                        {
                            Process.Start(filePath);
                        }
                        catch { }
                    }));
                }
            }
            catch (Exception ex)
            {
                //上传更新失败信息到服务器
                UpdateChecker.UploadClientInfo(false, "文件下载完成,应用更新时产生异常," + ex.Message, this.downLoader.UseTime, this.commandResult.Version.VersionCode);

                FileHelper.WriteErrorLog(ex, "应用更新时");
                if (!AutoUpdate)
                {
                    MessageBox.Show("更新失败，应用更新时产生异常！\r\n\r\n错误信息：" + ex.Message, "系统", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                wimgBtnComplete.Enabled = true;
            }
            Application.Exit();
        }

        /// <summary>
        /// Keeps the apply button horizontally centred. For example, a width of 395 and a button
        /// width of 151 give x = 122, and after the form grows to 650 the same button sits at x =
        /// 249. Minimized resizes are skipped.
        /// </summary>
        private void FrmMain_Resize(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                return;
            }
            wimgBtnComplete.Location = new Point((this.Width - wimgBtnComplete.Width) / 2, wimgBtnComplete.Location.Y);
        }

        /// <summary>
        /// Instead of letting the control open its own window, the link under the cursor, taken
        /// from StatusText, is sent to openUrl.
        /// </summary>
        private void webContentShow_NewWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            WebBrowser browser = (WebBrowser)sender;
            openUrl(browser.StatusText);
        }

        /// <summary>
        /// Reads the default open command for http from HKEY_CLASSES_ROOT and takes the first
        /// double-quoted substring as the executable, passing url as its argument. If no quoted
        /// part exists, the url goes to the shell. Any error is swallowed, so the link simply does
        /// nothing.
        /// </summary>
        private void openUrl(string url)
        {
            try
            {
                RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command\");
                string val = key.GetValue("").ToString();
                Regex reg = new Regex(@"""([^""]+)""");
                MatchCollection mc = reg.Matches(val);
                if (mc.Count > 0)
                {
                    Process.Start(mc[0].Groups[1].Value, url);
                }
                else
                {
                    Process.Start(url);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every navigation except about:blank is cancelled, so the notes page always stays in
        /// place. http and www targets open externally and everything else is dropped. about:blank
        /// has to pass because ShowUpdateContent loads it before writing the notes.
        /// </summary>
        private void webContentShow_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (e.Url != null && !e.Url.ToString().Contains("about:blank"))
            {
                e.Cancel = true;
                string targetUrl = e.Url.ToString();
                if (targetUrl.ToLower().StartsWith("http") || targetUrl.ToLower().StartsWith("www"))
                {
                    openUrl(targetUrl);
                }
            }
        }

        /// <summary>
        /// Called from the worker thread. Invoke blocks until the label has changed on the UI
        /// thread.
        /// </summary>
        private void ShowTips(string tips)
        {
            MethodInvoker invoker = () =>  //在主线程中操作，不影响线程UI操作刷新
            {
                labTips.Text = tips;
            };
            this.Invoke(invoker);
        }

        /// <summary>
        /// Invoke runs synchronously, so the answer captured by the closure is already set when it
        /// is returned to the worker thread.
        /// </summary>
        private DialogResult ShowBox(string text, MessageBoxIcon icon, MessageBoxButtons button = MessageBoxButtons.OK)
        {
            DialogResult result = DialogResult.None;
            MethodInvoker invoker = () =>  //在主线程中操作，不影响线程UI操作刷新
            {
                result = MessageBox.Show(text, "更新系统", button, icon);
            };
            this.Invoke(invoker);

            return result;
        }

        /// <summary>
        /// Both fields are cleared and then filled by OnCheckUpdate. The apply handler and the
        /// download handlers read them afterwards.
        /// </summary>
        private AppUpdateLib.LastVersonCommandResult commandResult;
        private AppUpdateLib.SingleDownLoader downLoader;
        /// <summary>
        /// Runs on a pool thread. It checks the server, exits on failure or when the version is
        /// current, shows the notes in a larger window, waits for clashing processes to close and
        /// then starts the download. Each exit path runs Application.Exit on the UI thread through
        /// Invoke.
        /// </summary>
        private void OnCheckUpdate(object obj)
        {
            this.downLoader = null;
            this.commandResult = null;
            if (this.config == null)
            {
                this.Invoke(new MethodInvoker(Application.Exit));
                return;
            }

            commandResult = new UpdateChecker().CheckNewVersion(this.config);
            if (!commandResult.Success)
            {
                if (!AutoUpdate)
                {
                    ShowBox("检测更新异常，" + commandResult.Message + "，请稍后再试。", MessageBoxIcon.Warning, MessageBoxButtons.OK);
                }
                else
                {
                    FileHelper.WriteErrorLog(new Exception(commandResult.Message), "检测版本");
                }
                this.Invoke(new MethodInvoker(Application.Exit));
                return;
            }
            if (!commandResult.HaveNewVersion)
            {
                if (!AutoUpdate)
                {
                    ShowBox("您当前使用版本已是最新版本。", MessageBoxIcon.Information, MessageBoxButtons.OK);
                }
                this.Invoke(new MethodInvoker(Application.Exit));
                return;
            }

            try
            {
                ShowTips("已获取到更新信息，正在检测环境，请稍候...");
                // For example, "当前版本:1.0，最新版本:1.1。" becomes the fallback text inside the notes
                // page.
                string versionInfo = string.Format("当前版本:{0}，最新版本:{1}。", this.config.Version, commandResult.Version.VersionCode);
                MethodInvoker invoker = () =>  //在主线程中操作，不影响线程UI操作刷新
                {
                    ShowUpdateContent(commandResult.Version.VersionNoteUrl, versionInfo);
                    // The form grows from 395×175 to 650×450 and is recentred on the primary
                    // working area. A 1920×1040 area, for example, puts it at (635, 295).
                    this.Size = new Size(650, 450);
                    webContentShow.Visible = true;
                    wProBarDown.Value = 0;

                    //获取可用工作区域,至起始位置(左，上)
                    int workingAreaWidth = Screen.PrimaryScreen.WorkingArea.Width;
                    int workingAreaHeight = Screen.PrimaryScreen.WorkingArea.Height;

                    Location = new Point((workingAreaWidth - Width) / 2, (workingAreaHeight - Height) / 2);
                };
                this.Invoke(invoker);


                // Repeats until no process named in the comma-split ClashProcess is running. Yes
                // checks again with no limit on retries, and No exits.
                while (true)
                {
                    List<string> runningProcesses = FileHelper.CheckProcess(AutoUpdate, this.commandResult.Version.ClashProcess.Split(','));
                    if (runningProcesses.Count <= 0)
                    {
                        break;
                    }
                    string msg = string.Format("您需要关闭以下程序，才能开始更新。\r\n{0}\r\n\r\n是否已经全部关闭？", string.Join("\r\n", runningProcesses.ToArray()));
                    DialogResult dr = ShowBox(msg, MessageBoxIcon.Question, MessageBoxButtons.YesNo);
                    if (dr == DialogResult.Yes)
                    {
                        continue;
                    }
                    this.Invoke(new MethodInvoker(Application.Exit));
                    return;
                }
                ShowTips("正在下载更新数据，请稍候...");

                // The package is saved as Update\UBG_<signature>.gzip. UseUpdate later applies
                // every file it finds in this folder.
                string updatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update");
                string bagSignature = this.commandResult.Version.BagSignature;
                string fileName = "UBG_" + bagSignature + ".gzip";
                string localFilePath = Path.Combine(updatePath, fileName);
                string bagUrl = this.commandResult.Version.BagUrl;
                long bagSize = this.commandResult.Version.BagSize;
                FileHelper.DeleteAllFile(updatePath, fileName);
                // Handlers are attached before Start so that no event is missed. Each handler
                // switches to the UI thread itself through Invoke.
                downLoader = new AppUpdateLib.SingleDownLoader(bagUrl, localFilePath, bagSignature, config.DownBlockSize, bagSize);
                downLoader.DownedSize += new DownFileEventHandler(DownLoader_DownedSize);
                downLoader.DownException += new System.Threading.ThreadExceptionEventHandler(DownLoader_DownException);
                downLoader.DownComplete += new DownFileCompleteEventHandler(DownLoader_DownComplete);
                downLoader.Start();
            }
            catch (Exception ex)
            {
                if (!AutoUpdate)
                {
                    ShowBox("开始更新时产生异常，" + ex.Message, MessageBoxIcon.Warning, MessageBoxButtons.OK);
                }
                else
                {
                    FileHelper.WriteErrorLog(ex, "OnCheckUpdate");
                }
                this.Invoke(new MethodInvoker(Application.Exit));
            }
        }

        /// <summary>
        /// In auto mode the update is applied at once. Otherwise the bar is filled, the tips and
        /// the bar are hidden, and the apply button is shown. Exceptions from Invoke are swallowed.
        /// </summary>
        private void DownLoader_DownComplete(string fileName)
        {
            try
            {
                MethodInvoker invoker = () =>
                {
                    if (AutoUpdate)
                    {
                        wimgBtnComplete_Click(null, null);
                    }
                    else
                    {
                        wProBarDown.Value = wProBarDown.Maximum;
                        labTips.Visible = false;
                        wProBarDown.Visible = false;
                        wimgBtnComplete.Visible = true;
                    }
                };
                this.Invoke(invoker);
            }
            catch { }
        }

        /// <summary>
        /// Shows the failure, reports it with the elapsed time and the target version, writes a
        /// log, shows a dialog in manual mode and then exits.
        /// </summary>
        private void DownLoader_DownException(object sender, ThreadExceptionEventArgs e)
        {
            ShowTips("下载数据过程产生异常，更新被终止。");

            //上传更新失败信息到服务器
            UpdateChecker.UploadClientInfo(false, e.Exception.Message, this.downLoader.UseTime, this.commandResult.Version.VersionCode);

            FileHelper.WriteErrorLog(e.Exception, "DownLoader_DownException");
            if (!AutoUpdate)
            {
                ShowBox("更新被异常中断，错误信息：" + e.Exception.Message, MessageBoxIcon.Stop, MessageBoxButtons.OK);
            }
            this.Invoke(new MethodInvoker(Application.Exit));
        }

        /// <summary>
        /// Converts bytes to a percentage rounded up. For example, 512 of 2048 gives 25, and 1 of
        /// 1000 gives ceil(0.1) = 1. The value is clamped to the bar's Maximum on the UI thread.
        /// </summary>
        private void DownLoader_DownedSize(string fileName, long downLength, long totalLength)
        {
            int value;
            try
            {
                value = (int)Math.Ceiling((downLength / (float)totalLength * 100.00f));
                MethodInvoker invoker = () =>
                {
                    if (value > wProBarDown.Maximum)
                        value = wProBarDown.Maximum;
                    wProBarDown.Value = value;
                };
                this.Invoke(invoker);
            }
            catch { }
        }

        /// <summary>
        /// 显示更新内容
        /// </summary>
        private void ShowUpdateContent(string htmlBase64, string instead)
        {
            string content = "";
            string startStr = !string.IsNullOrEmpty(htmlBase64) && (htmlBase64.Length > 4) ? htmlBase64.Substring(0, 4).ToLower() : "";
            try
            {
                if (startStr.StartsWith("http") || startStr.StartsWith("www"))
                {

                    content = HttpHelper.HttpGet(htmlBase64);
                }
                else if (IsBase64(htmlBase64))
                {
                    content = Encoding.UTF8.GetString(Convert.FromBase64String(htmlBase64));
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("<html><body><p> 系统更新说明：</p><ul>");
                    sb.Append("<li style=\"padding: 6px 0px;\">");
                    sb.Append(instead);
                    sb.Append("</li>");
                    sb.Append("<li>");
                    sb.Append(htmlBase64);
                    sb.Append("</li>");
                    sb.Append("</ul></body></html>");
                    content = sb.ToString();
                }
            }
            catch
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<html><body><p> 系统更新说明：</p><ul>");
                sb.Append("<li style=\"padding: 6px 0px;\">");
                sb.Append(instead);
                sb.Append("</li>");
                sb.Append("</ul></body></html>");
                content = sb.ToString();
            }
            // Document is only usable once a page has loaded, so a blank page is loaded first and
            // messages are pumped until it is ready. The Navigating handler lets about:blank
            // through for exactly this reason. Under Mono without a browser engine the control
            // stays Uninitialized and never gets a document: the notes are skipped then.
            webContentShow.Navigate("about:blank");
            bool noEngine = Type.GetType("Mono.Runtime") != null && webContentShow.ReadyState == WebBrowserReadyState.Uninitialized;
            while (!noEngine && webContentShow.ReadyState != WebBrowserReadyState.Complete)
            {
                Application.DoEvents();
            }
            webContentShow.Document?.Write(content);
            webContentShow.Refresh();
        }
        /// <summary>
        /// 应用本次更新
        /// </summary>
        private void UseUpdate()
        {
            string updatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update");
            string[] files = FileHelper.GetAllFiles(updatePath);
            string destFile = string.Empty;
            string destPath = string.Empty;
            for (int i = 0; i < files.Length; i++)
            {
                string sourceFilePath = files[i];
                if (Path.GetFileName(sourceFilePath).ToLower().EndsWith(".gzip"))
                {
                    byte[] fileBytes = File.ReadAllBytes(sourceFilePath);
                    FileBagData[] list = BufferHelper.DecompressFolder(fileBytes);
                    for (int j = 0; j < list.Length; j++)
                    {
                        FileBagData data = list[j];
                        destFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, data.RelativePath);
                        // Entries whose resolved path falls outside the base directory, such as
                        // "..\x.dll", are skipped without any message.
                        if (!IsInsideBaseDirectory(destFile))
                        {
                            continue;
                        }
                        FileHelper.CreateFile(destFile, data.Data);
                    }
                }
                else
                {
                    // Loose files keep their path relative to the Update folder (without its leading
                    // separator, which would make the path rooted). Missing target folders are
                    // created and existing files are overwritten.
                    destFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sourceFilePath.Replace(updatePath, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    destPath = Path.GetDirectoryName(destFile);
                    if (!Directory.Exists(destPath))
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    File.Copy(sourceFilePath, destFile, true);
                }
            }
        }

        /// <summary>
        /// Compares fully resolved paths case-insensitively. The trailing separator keeps a sibling
        /// such as C:\AppOld from matching C:\App, and "C:\App\..\x.dll" resolves to C:\x.dll and
        /// returns false.
        /// </summary>
        private static bool IsInsideBaseDirectory(string filePath)
        {
            string baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when Convert.FromBase64String accepts the string. Null or empty input
        /// returns false.
        /// </summary>
        private bool IsBase64(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return false;
            }
            try
            {
                Convert.FromBase64String(content);
                return true;
            }
            catch { }
            return false;
        }
    }
}
