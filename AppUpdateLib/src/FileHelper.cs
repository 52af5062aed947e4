using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AppUpdateLib
{
    /// <summary>
    /// 文件及进程辅助方法
    /// </summary>
    internal static class FileHelper
    {
        /// <summary>
        /// 写错误日志到程序目录下的UpdateError.log
        /// </summary>
        public static void WriteErrorLog(Exception ex, string position)
        {
            // A failure to write the log is swallowed, so logging from inside a catch block never
            // throws again.
            try
            {
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateError.log");
                File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, position, ex, Environment.NewLine));
            }
            catch { }
        }

        /// <summary>
        /// 检测正在运行的程序
        /// </summary>
        /// <param name="autoMode">自动模式下运行中的程序将被关闭</param>
        /// <param name="processNames">程序名称(XXX.exe)，其后可以空格分隔附带说明</param>
        /// <returns>仍在运行的程序项</returns>
        public static List<string> CheckProcess(bool autoMode, string[] processNames)
        {
            List<string> running = new List<string>();
            foreach (string entry in processNames)
            {
                // Only the first space-separated token is the program name. For example, "App.exe
                // Main program" becomes "App.exe", and null or blank entries are skipped.
                string exe = (entry ?? "").Trim().Split(' ')[0];
                if (exe.Length == 0) continue;
                // GetProcessesByName takes the name without its extension, so "App.exe" is looked
                // up as "App".
                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
                if (autoMode)
                {
                    foreach (Process p in processes)
                    {
                        // WaitForExit returns at once under Mono for a process this program did not start,
                        // so the exit is polled for, up to 5 s.
                        try { p.Kill(); for (int waited = 0; !p.HasExited && waited < 5000; waited += 100) System.Threading.Thread.Sleep(100); } catch { }
                    }
                    // After the kill, a process counts as running only while HasExited is still
                    // false. If HasExited throws, the process is treated as exited.
                    processes = processes.Where(p => { try { return !p.HasExited; } catch { return false; } }).ToArray();
                }
                // The trimmed entry is reported, including its description.
                if (processes.Length > 0) running.Add(entry.Trim());
            }
            return running;
        }

        /// <summary>
        /// 删除目录下除keepFileName外的所有文件
        /// </summary>
        public static void DeleteAllFile(string folder, string keepFileName)
        {
            foreach (string file in GetAllFiles(folder))
            {
                // File names are compared ignoring case, and every file with that name is kept at
                // any folder depth.
                if (!Path.GetFileName(file).Equals(keepFileName, StringComparison.OrdinalIgnoreCase)) File.Delete(file);
            }
        }

        public static string[] GetAllFiles(string folder)
        {
            // A missing folder gives an empty list rather than an exception.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
        }

        public static void CreateFile(string path, byte[] data)
        {
            // Parent folders are created first, so path must contain a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }
    }
}
