// Stand-in for the update server (not part of this repository): a small working replacement that
// serves one application's release from a folder on 127.0.0.1.
//   release.json  ApplicationName, VersionCode, VersionNoteUrl, CoverRegions, ClashProcess, UpdateImmediately
//   files/        the files of the release, packed into the update package
//   reports.log   written: one line per ReportUpdate
// Any other file in the folder is served as a static file (e.g. a .json for the static-file mode).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AppUpdateLib;
using Newtonsoft.Json;

namespace UpdateServer
{
    public class Server
    {
        readonly HttpListener listener = new HttpListener();
        readonly string releaseFolder;
        byte[] lastPackage;

        public Server(int port, string releaseFolder)
        {
            this.releaseFolder = Path.GetFullPath(releaseFolder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public string ReportFile => Path.Combine(releaseFolder, "reports.log");

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        /// <summary>The update package: gzip of the binary-serialized FileBagData array of the release's files.</summary>
        public byte[] BuildPackage()
        {
            string files = Path.Combine(releaseFolder, "files");
            var bag = Directory.GetFiles(files, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).Select(f => new FileBagData
            {
                FileName = Path.GetFileName(f),
                RelativePath = f.Substring(files.Length + 1),
                Data = File.ReadAllBytes(f)
            }).ToArray();
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, bag);
                return BufferHelper.GzipCompress(ms.ToArray());
            }
        }

        static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            try
            {
                if (path.Equals("/Api/GetLastVersion", StringComparison.OrdinalIgnoreCase))
                {
                    Json(context, GetLastVersion(request.QueryString["ApplicationName"], request.QueryString["TimeStamp"], request.QueryString["Signature"], request.Url.Authority));
                }
                else if (path.Equals("/Api/ReportUpdate", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                        .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Length > 1 ? p[1].Replace('+', ' ') : ""));
                    bool signed = form.TryGetValue("TimeStamp", out string ts) && form.TryGetValue("Signature", out string sig) && sig == HttpHelper.ClientSignature(ts);
                    if (signed) File.AppendAllText(ReportFile, JsonConvert.SerializeObject(form) + Environment.NewLine);
                    Json(context, new CommandResult { Success = signed, Message = signed ? "" : "签名错误", Time = DateTime.Now });
                }
                else if (path.StartsWith("/Bag/", StringComparison.OrdinalIgnoreCase))
                {
                    SendPackage(context, lastPackage ?? BuildPackage());
                }
                else
                {
                    string file = Path.GetFullPath(Path.Combine(releaseFolder, Uri.UnescapeDataString(path.TrimStart('/'))));
                    if (!file.StartsWith(releaseFolder) || !File.Exists(file))
                    {
                        Send(context, 404, "text/html", "<!DOCTYPE html><html><body><h1>404</h1>Not Found " + path + "</body></html>");
                    }
                    else
                    {
                        Send(context, 200, "application/json", File.ReadAllText(file));
                    }
                }
            }
            catch (Exception ex)
            {
                Send(context, 500, "text/html", "<!DOCTYPE html><html><body><h1>500</h1>" + WebUtility.HtmlEncode(ex.Message) + "</body></html>");
            }
        }

        LastVersonCommandResult GetLastVersion(string applicationName, string timeStamp, string signature, string authority)
        {
            var result = new LastVersonCommandResult { Time = DateTime.Now };
            if (string.IsNullOrEmpty(timeStamp) || signature != HttpHelper.ClientSignature(timeStamp))
            {
                result.Message = "签名错误";
                return result;
            }
            var release = JsonConvert.DeserializeObject<VersonData>(File.ReadAllText(Path.Combine(releaseFolder, "release.json")));
            if (!string.Equals(release.ApplicationName, applicationName, StringComparison.OrdinalIgnoreCase))
            {
                result.Message = "应用[" + applicationName + "]不存在";
                return result;
            }
            byte[] package = lastPackage = BuildPackage();
            release.BagSize = package.Length;
            release.BagSignature = Sha256(package);
            release.BagUrl = "http://" + authority + "/Bag/" + release.BagSignature + ".gzip";
            result.Version = release;
            result.Success = true;
            return result;
        }

        static void SendPackage(HttpListenerContext context, byte[] package)
        {
            var response = context.Response;
            long from = 0, to = package.Length - 1;
            string range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                var parts = range.Substring(6).Split('-');
                from = long.Parse(parts[0]);
                if (parts[1].Length > 0) to = Math.Min(to, long.Parse(parts[1]));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + package.Length);
            }
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = to - from + 1;
            response.OutputStream.Write(package, (int)from, (int)(to - from + 1));
            response.Close();
        }

        static void Json(HttpListenerContext context, object value) => Send(context, 200, "application/json", JsonConvert.SerializeObject(value));

        static void Send(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
