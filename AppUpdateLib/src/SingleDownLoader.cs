using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace AppUpdateLib
{
    /// <summary>
    /// 下载进度
    /// </summary>
    public delegate void DownFileEventHandler(string fileName, long downLength, long totalLength);

    /// <summary>
    /// 下载完成
    /// </summary>
    public delegate void DownFileCompleteEventHandler(string fileName);

    /// <summary>
    /// 单线程分块下载，完成后校验大小及签名
    /// </summary>
    internal class SingleDownLoader
    {
        private readonly string url;
        private readonly string localFile;
        private readonly string signature;
        private readonly int blockSize;
        private readonly long totalSize;

        public event DownFileEventHandler DownedSize;
        public event DownFileCompleteEventHandler DownComplete;
        public event ThreadExceptionEventHandler DownException;

        /// <summary>
        /// 下载用时(毫秒)
        /// </summary>
        public int UseTime { get; private set; }

        public SingleDownLoader(string url, string localFile, string signature, int blockSize, long totalSize)
        {
            this.url = url;
            this.localFile = localFile;
            this.signature = signature;
            // A zero or negative block size falls back to 4096.
            this.blockSize = blockSize > 0 ? blockSize : 4096;
            this.totalSize = totalSize;
        }

        public void Start()
        {
            // The background thread does not keep the process alive. All events are raised on this
            // thread, so UI handlers must marshal their calls themselves.
            new Thread(Download) { IsBackground = true }.Start();
        }

        private void Download()
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                // Append mode positions the stream at the end of any existing file, so Length is
                // the offset to resume from.
                using (FileStream file = new FileStream(localFile, FileMode.Append, FileAccess.Write))
                {
                    // 已下载的部分(DeleteAllFile保留的同名文件)从其末尾继续
                    while (file.Length < totalSize)
                    {
                        long from = file.Length;
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        request.Timeout = 30000;
                        // The range end is inclusive. With blockSize 4096 and totalSize 10000, the
                        // requests are 0-4095, 4096-8191 and 8192-9999.
                        request.AddRange(from, Math.Min(from + blockSize, totalSize) - 1);
                        using (WebResponse response = request.GetResponse())
                        using (Stream s = response.GetResponseStream())
                        {
                            // If the server ignores the range and sends more, the length
                            // overshoots totalSize and the size check below rejects the file.
                            s.CopyTo(file);
                        }
                        // Without this check, an empty response would repeat the same request
                        // forever.
                        if (file.Length == from) throw new Exception("服务端未返回数据.");
                        UseTime = (int)watch.ElapsedMilliseconds;
                        DownedSize?.Invoke(localFile, file.Length, totalSize);
                    }
                }
                UseTime = (int)watch.ElapsedMilliseconds;
                byte[] data = File.ReadAllBytes(localFile);
                if (data.Length != totalSize)
                {
                    // A rejected file is deleted so the next attempt starts from zero instead of
                    // resuming from bad data.
                    File.Delete(localFile);
                    throw new Exception(string.Format("更新包大小错误，应为{0}，实际为{1}.", totalSize, data.Length));
                }
                using (SHA256 sha = SHA256.Create())
                {
                    // The expected signature is the SHA-256 of the whole file as hex, compared
                    // ignoring case.
                    if (!HttpHelper.ToHex(sha.ComputeHash(data)).Equals(signature, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(localFile);
                        throw new Exception("更新包签名校验失败.");
                    }
                }
                DownComplete?.Invoke(localFile);
            }
            catch (Exception ex)
            {
                // Errors are reported through the event, never thrown. After a network failure the
                // partial file stays, so the next Start resumes from it.
                UseTime = (int)watch.ElapsedMilliseconds;
                DownException?.Invoke(this, new ThreadExceptionEventArgs(ex));
            }
        }
    }
}
