using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace AppUpdateLib
{
    /// <summary>
    /// HTTP请求辅助方法
    /// </summary>
    internal static class HttpHelper
    {
        /// <summary>
        /// Timeout and error-page handling come from Send.
        /// </summary>
        public static string HttpGet(string url)
        {
            return Send((HttpWebRequest)WebRequest.Create(url));
        }

        /// <summary>
        /// 以表单格式提交数据
        /// </summary>
        public static string HttpPost(string url, string data)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must be the UTF-8 byte count, not the string length, and it must be
            // set before the request stream is opened. data is expected to be form-encoded
            // already, for example through UrlEncode.
            byte[] body = Encoding.UTF8.GetBytes(data);
            request.ContentLength = body.Length;
            using (Stream s = request.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
            return Send(request);
        }

        /// <summary>
        /// 返回响应文本，服务端返回错误状态时返回其错误页
        /// </summary>
        private static string Send(HttpWebRequest request)
        {
            // For POST this is set after the body has been written, so it covers only the wait for
            // the response.
            request.Timeout = 30000;
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    return Read(response);
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (ex.Response)
                {
                    return Read(ex.Response);
                }
            }
        }

        private static string Read(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static string UrlEncode(string value)
        {
            // null is encoded as "". Spaces become %20.
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// 请求签名：SHA256(AppUpdateLib + 时间戳)，十六进制大写
        /// </summary>
        public static string ClientSignature(string timestamp)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The server has to hash the same UTF-8 string: the fixed prefix followed directly
                // by the timestamp.
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes("AppUpdateLib" + timestamp)));
            }
        }

        internal static string ToHex(byte[] data)
        {
            // BitConverter gives "0A-FF". Removing the dashes leaves uppercase hex, "0AFF".
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
