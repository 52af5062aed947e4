/*
 * Static helpers for files, temp paths, data-row mapping and watermarking. Report output goes to a
 * "Report" folder under the roaming application data directory. GetApplicationDataForldFile hands
 * out unique paths there, and ClearTempFile empties that folder. GetRoot picks a drive, and
 * GetDbFile uses it to place the sign-log database, seeding it from the application folder.
 * ConvertTableToList maps each row through ConvertDataRow by matching property names to column
 * names. WaterImageText tiles rotated, semi-transparent text over a caller-supplied Graphics.
 */
namespace ObtaRa
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;

    public class FileUtils
    {
        private static string GetTempFile(string extension)
        {
            // The name is a 32-digit hex GUID in "N" format (no hyphens) plus the given extension,
            // so it does not collide with earlier copies.
            return Path.GetTempPath() + @"\" + Guid.NewGuid().ToString("N") + extension;
        }
        public static string CopyFile(string sourceFileName)
        {
            if (!File.Exists(sourceFileName))
            {
                throw new FileNotFoundException(sourceFileName);
            }
            // The copy keeps the source's extension, so the file type still matches after copying.
            var targetFileName = GetTempFile(Path.GetExtension(sourceFileName));
            File.Copy(sourceFileName, targetFileName, true);
            return targetFileName;
        }

        /// <summary>
        /// 获取报表文件
        /// </summary>
        /// <param name="extension">后缀名</param>
        /// <returns></returns>
        public static string GetApplicationDataForldFile(string extension)
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            //在我的电脑里添加文件夹为Report
            var fileDir = System.IO.Path.Combine(path, "Report");
            if (!System.IO.Directory.Exists(fileDir))
            {
                System.IO.Directory.CreateDirectory(fileDir);
            }
            // Only a path is returned. The file itself is not created here, and the caller writes
            // it.
            fileDir = System.IO.Path.Combine(fileDir, Guid.NewGuid().ToString("N") + extension);

            return fileDir;
        }

        public static void ClearTempFile()
        {
            var path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

            //在我的电脑里添加文件夹为Report
            var fileDir = System.IO.Path.Combine(path, "Report");
            if (!System.IO.Directory.Exists(fileDir))
            {
                return;
            }
            // Any exception ends the loop and is swallowed, for example a file still open
            // elsewhere. Files not yet reached stay in place, and subfolders are never touched.
            try
            {
                string[] fileList = Directory.GetFiles(fileDir);
                foreach (string file in fileList)
                {
                    File.Delete(file);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 找到一个比较大的目录
        /// </summary>
        public static string GetRoot()
        {
            // driveList holds fixed, ready drive roots; driveFreeList holds "root-freeMB" strings
            // built from the same drives.
            var driveList = new List<string>();
            var driveFreeList = new List<string>();
            foreach (var driveInfo in DriveInfo.GetDrives())
            {
                if (driveInfo.DriveType != DriveType.Fixed)
                {
                    continue;
                }
                if (driveInfo.IsReady)
                {
                    driveList.Add($@"{driveInfo.Name}");
                    // Free space is stored in megabytes. For example, 52428800 free bytes gives
                    // "D:\-50".
                    driveFreeList.Add($"{driveInfo.Name}-{driveInfo.TotalFreeSpace / 1024f / 1024}");
                }
            }
            driveList.Sort();
            // Each entry starts with its drive name, so both lists sort into the same order. The
            // last index in each therefore refers to the same drive.
            driveFreeList.Sort();
            // The alphabetically last fixed drive is chosen only if it has at least 100 MB free.
            // With no ready fixed drives, or too little space, the root of the drive the
            // application runs from is used instead.
            if (driveList.Count == 0 || float.Parse(driveFreeList[driveList.Count - 1].Split('-')[1]) < 100)
            {
                return Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);
            }
            return driveList[driveList.Count - 1];
        }

        public static string GetDbFile(string dbName = "SignLog.db")
        {
            var driverRoot = FileUtils.GetRoot();
            // An existing GDSignLog folder on the application's own drive takes priority.
            // Otherwise the folder on the GetRoot drive is used and created if missing.
            var logDir = Path.Combine(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory), "GDSignLog");
            if (!Directory.Exists(logDir))
            {
                logDir = Path.Combine(driverRoot, "GDSignLog");
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);
            }
            var logFile = Path.Combine(logDir, dbName);
            // A missing database is seeded from the copy in the startup folder. If that copy is
            // also absent, the returned path points to a file that does not exist yet.
            if (!File.Exists(logFile))
            {
                var defaultFile = Path.Combine(Application.StartupPath, dbName);
                if (File.Exists(defaultFile))
                    File.Copy(defaultFile, logFile);
            }
            // The notice file is written only once. Later calls leave it as it is.
            var tipFile = Path.Combine(logDir, "电子签章日志勿删.txt");
            if (!File.Exists(tipFile))
            {
                File.WriteAllText(tipFile, "该目录为电子签章日志目录，请勿删除，删除后将无法查询相关日志信息！！！", System.Text.Encoding.UTF8);
            }
            return logFile;
        }


        /// <summary>
        /// 从DataRow中获取值并转换为具体的实体类
        /// </summary>
        /// <typeparam name="T">返回实体类型</typeparam>
        /// <param name="dr">数据行</param>
        /// <returns></returns>
        public static T ConvertDataRow<T>(DataRow dr) where T : class
        {
            if (dr == null)
            {
                throw new ArgumentNullException("dr", "参数无效");
            }
            //根据类型创建默认实例
            var t = Activator.CreateInstance<T>();
            //获取类型的所有属性
            var ps = typeof(T).GetProperties();
            //遍历属性
            foreach (var p in ps)
            {
                //判断这个属性是否包含在查询线结果中（并且该值不为DBNull）
                if (dr.Table.Columns.Contains(p.Name) && dr[p.Name] != DBNull.Value)
                {
                    //从返回行获取属性值
                    object val = dr[p.Name];
                    //根据实际查询到的值到对应类型(可空类型按其基础类型转换)
                    object newVal = Convert.ChangeType(val, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
                    //设置默认值类型的值
                    p.SetValue(t, newVal, null);
                }
            }
            //返回最终结果
            return t;
        }

        /// <summary>
        /// 根据Table创建对象列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <returns></returns>
        public static List<T> ConvertTableToList<T>(DataTable data) where T : class
        {
            // A null or empty table gives an empty list, not null.
            var result = new List<T>();
            if (data != null && data.Rows.Count > 0)
            {
                foreach (DataRow item in data.Rows)
                {
                    var r = ConvertDataRow<T>(item);
                    if (r != null)
                        result.Add(r);
                }
            }
            return result;
        }

        /// <summary>
        /// 给图片添加文字
        /// </summary>
        public static void WaterImageText(Graphics g, Size imgSize, float fontSize = 10.5f, int wOffset = 25, int hOffset = 35, string text = "合易签")
        {
            int width = imgSize.Width;
            int height = imgSize.Height;
            //实现消除文字锯齿
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            //设置坐标偏移
            g.RotateTransform(-33);
            // Both transforms are prepended, so a drawing point is first shifted by half the image
            // size and then rotated 33 degrees counter-clockwise about the origin.
            g.TranslateTransform(width / 2, height / 2);
            //创建图片格式
            using (Font font = new Font("微软雅黑", fontSize, FontStyle.Bold)) //创建字体
            {
                SizeF fSize = g.MeasureString(text, font);

                float w = wOffset + fSize.Width;//创建一个基准点通过此基准使当第二行开始时右移固定距离.如果要错位两行,则设置W_offset为2*W,以此类推;如果要向左移动,则设置W_offset为负值
                float h = hOffset + fSize.Height;//当第二行开始时设置固定下移的Y轴距离

                float wP = 1.88f; //倍数
                // The loops sweep from -1.88 to +1.88 times each dimension, so the rotated rows
                // still cover the corners. For a 400-pixel width, x runs from -752 up to 752.
                float w_start = -width * wP;//起始值是包含过背景图片的
                float h_start = -height * wP;
                using (SolidBrush semiTransBrush = new SolidBrush(Color.FromArgb(190, 190, 190, 190)))//创建印刷文字的矩形区域并设置其颜色,默认设置比较模糊
                {
                    //固定随机数种子
                    var ts = DateTime.Now - new DateTime(2020, 1, 1);
                    // The seed is the whole minutes elapsed since a fixed moment. Calls within the
                    // same minute therefore produce the same row staggering.
                    var rand = new Random((int)ts.TotalMinutes);
                    while (h_start < height * wP) //高度
                    {
                        w_start = -width * wP;
                        // Each row gets its own extra gap. With the default wOffset of 25, ix lies
                        // between -20 and 0.618 times the text width, so the step w + ix is always
                        // at least the text width plus 5.
                        var ix = rand.Next(-(wOffset - 5), (int)(fSize.Width * 0.618f));
                        while (w_start < width * wP)//斜着打印
                        {
                            g.DrawString(text, font, semiTransBrush, w_start, h_start);
                            w_start += (w + ix);
                        }
                        h_start += h;
                    }
                }
            }

        }
    }
}
