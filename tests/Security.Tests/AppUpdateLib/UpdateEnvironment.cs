/*
 * Builds a throwaway release folder with a news file, a plugin and release.json, serves it over
 * HTTP on a free loopback port, and writes AppUpdateConfig.dll into the test output folder
 * pointing at that server. Tests change the release through WriteRelease and the config through
 * Config and WriteConfig. Dispose stops the server and removes what was written in both folders.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AppUpdateLib;
using Xunit;

namespace Security.Tests.AppUpdateLib
{
    /// <summary>Tests that use the program folder's AppUpdateConfig.dll run one at a time.</summary>
    [CollectionDefinition("program folder", DisableParallelization = true)]
    public class ProgramFolderCollection { }

    /// <summary>
    /// A release folder served by the update-server stand-in on a free port of 127.0.0.1, and
    /// AppUpdateConfig.dll in the program folder pointing at it.
    /// </summary>
    public sealed class UpdateEnvironment : IDisposable
    {
        /// <summary>
        /// The test output folder, where the config, the updater and the Update folder are written.
        /// </summary>
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A GUID in the name gives each environment its own release folder.
        /// </summary>
        public readonly string ReleaseFolder = Path.Combine(Path.GetTempPath(), "release-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public readonly UpdateServer.Server Server;

        public UpdateEnvironment(string serverVersion = "2.0.0.0", string coverRegions = "320000", string clashProcess = "")
        {
            Directory.CreateDirectory(Path.Combine(ReleaseFolder, "files", "plugins"));
            File.WriteAllText(Path.Combine(ReleaseFolder, "files", "NEWS.txt"), "release " + serverVersion);
            // The seeded Random yields the same 3000 plugin bytes on every run, more than the
            // DownBlockSize of 1024 set in the config.
            var plugin = new byte[3000];
            new Random(7).NextBytes(plugin);
            File.WriteAllBytes(Path.Combine(ReleaseFolder, "files", "plugins", "plugin.dat"), plugin);
            WriteRelease(serverVersion, coverRegions, clashProcess);
            // Binding to port 0 lets the OS choose a free port, which is read back and released so
            // the server can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new UpdateServer.Server(Port, ReleaseFolder);
            Server.Start();
            WriteConfig(new AppUpdateConfig
            {
                Server = "http://127.0.0.1:" + Port + "/", ApplicationName = "SealApp", ApplicationText = "签章客户端",
                Version = "1.0.0.0", RegionId = "320105", MainApplicationName = "SealMain.exe", DownBlockSize = 1024
            });
        }

        public void WriteRelease(string version, string coverRegions, string clashProcess)
        {
            // Values are pasted into the JSON unescaped, so they must not contain quotes or
            // backslashes.
            File.WriteAllText(Path.Combine(ReleaseFolder, "release.json"),
                "{\"ApplicationName\":\"SealApp\",\"VersionCode\":\"" + version + "\",\"VersionNoteUrl\":\"修复若干问题\",\"CoverRegions\":\"" + coverRegions +
                "\",\"ClashProcess\":\"" + clashProcess + "\",\"UpdateImmediately\":true}");
        }

        public static void WriteConfig(AppUpdateConfig config) => Assert.True(config.Write());

        /// <summary>
        /// Reads the file anew on each access, so changes to the returned object count only after
        /// WriteConfig.
        /// </summary>
        public static AppUpdateConfig Config => AppUpdateConfig.Read();

        public void Dispose()
        {
            // The server is stopped before its release folder is deleted.
            Server.Stop();
            foreach (var name in new[] { "AppUpdateConfig.dll", "BranoVex.exe" }) File.Delete(Path.Combine(BaseDir, name));
            if (Directory.Exists(Path.Combine(BaseDir, "Update"))) Directory.Delete(Path.Combine(BaseDir, "Update"), true);
            Directory.Delete(ReleaseFolder, true);
        }
    }
}
