/*
 * Tests drive UpdateChecker against a live local update server and the AppUpdateConfig.dll that
 * UpdateEnvironment writes into the program folder. Each test opens an environment, then rewrites
 * the release file or the config between calls, so every CheckNewVersion sees the state left by
 * the line before it. Results are read back through Success, HaveNewVersion, NewVersion and
 * Message, and check failures are expected as messages rather than exceptions. Timer behaviour is
 * driven by calling the private Timer_Elapsed directly, and a shell script at the updater's path
 * shows whether it was started, and with what arguments, through the file it writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AppUpdateLib;
using Xunit;

namespace Security.Tests.AppUpdateLib
{
    /// <summary>
    /// Joins the collection that runs without parallelism, because every test here rewrites and
    /// deletes the same files in the program folder.
    /// </summary>
    [Collection("program folder")]
    public class UpdateCheckerTests
    {
        [Fact]
        public void NewVersionIsFoundForACoveredRegionOnly()
        {
            using (var env = new UpdateEnvironment())
            {
                var found = new UpdateChecker().CheckNewVersion("320105", "ORG-1", "测试单位");
                Assert.True(found.Success, found.Message);
                Assert.True(found.HaveNewVersion);
                Assert.Equal("2.0.0.0", found.NewVersion);
                Assert.True(found.UpdateImmediately);
                // the organisation passed in is kept in the config
                Assert.Equal("ORG-1", UpdateEnvironment.Config.OrganizationId);

                // Region 110105 is not covered by the same release, so the check still succeeds
                // but reports nothing new.
                var elsewhere = new UpdateChecker().CheckNewVersion("110105", "ORG-1", "");
                Assert.True(elsewhere.Success);
                Assert.False(elsewhere.HaveNewVersion);

                // an organisation named in the coverage list is covered wherever it is
                env.WriteRelease("2.0.0.0", "320000,ORG-9", "");
                // 110105 lies outside 320000, so only the ORG-9 entry can make this check find the
                // version.
                Assert.True(new UpdateChecker().CheckNewVersion("110105", "ORG-9", "").HaveNewVersion);

                env.WriteRelease("1.0.0.0", "*", "");
                var same = new UpdateChecker().CheckNewVersion("320105", "", "");
                Assert.True(same.Success);
                Assert.False(same.HaveNewVersion);
            }
        }

        [Fact]
        public void StaticJsonFileAndDisabledConfig()
        {
            using (var env = new UpdateEnvironment())
            {
                // The server URL points straight at a JSON file that wraps the version in Success
                // and Version, and the checker accepts it. Its empty CoverRegions still lets
                // region 320105 find 3.1.0.0.
                File.WriteAllText(Path.Combine(env.ReleaseFolder, "last.json"),
                    "{\"Success\":true,\"Version\":{\"ApplicationName\":\"SealApp\",\"VersionCode\":\"3.1.0.0\",\"CoverRegions\":\"\"}}");
                var config = UpdateEnvironment.Config;
                config.Server = "http://127.0.0.1:" + env.Port + "/last.json";
                UpdateEnvironment.WriteConfig(config);
                var result = new UpdateChecker().CheckNewVersion("320105", "", "");
                Assert.True(result.HaveNewVersion, result.Message);
                Assert.Equal("3.1.0.0", result.NewVersion);
                // a static server gets no report
                Assert.True(UpdateChecker.UploadClientInfo(true, "", 10, "3.1.0.0").Success);
                // No report file appears, even though the upload returned Success.
                Assert.False(File.Exists(env.Server.ReportFile));

                // The config object read above is reused, so the server URL stays set while Enable
                // is turned off.
                config.Enable = false;
                UpdateEnvironment.WriteConfig(config);
                var disabled = new UpdateChecker().CheckNewVersion("320105", "", "");
                Assert.True(disabled.Success);
                Assert.False(disabled.HaveNewVersion);
            }
        }

        [Fact]
        public void CheckFailuresComeBackAsMessages()
        {
            using (var env = new UpdateEnvironment())
            {
                // A four-character region code is refused with the length message.
                Assert.Contains("不得少于6位", new UpdateChecker().CheckNewVersion("3201", "", "").Message);

                var config = UpdateEnvironment.Config;
                config.Server = "http://127.0.0.1:" + env.Port + "/nothing-here.json";
                UpdateEnvironment.WriteConfig(config);
                // A file missing on the server gives a failed result whose message carries the
                // HTTP status text.
                var page = new UpdateChecker().CheckNewVersion("320105", "", "");
                Assert.False(page.Success);
                Assert.Contains("Not Found", page.Message);

                File.WriteAllText(Path.Combine(env.ReleaseFolder, "other.json"),
                    "{\"Success\":true,\"Version\":{\"ApplicationName\":\"OtherApp\",\"VersionCode\":\"9.0\"}}");
                config.Server = "http://127.0.0.1:" + env.Port + "/other.json";
                UpdateEnvironment.WriteConfig(config);
                // The release names a different application than the local config, so its version
                // is not used.
                Assert.Contains("[OtherApp]与本地配置不一致", new UpdateChecker().CheckNewVersion("320105", "", "").Message);

                config.Server = "";
                UpdateEnvironment.WriteConfig(config);
                Assert.Contains("更新服务器不应为空", new UpdateChecker().CheckNewVersion("320105", "", "").Message);

                // Deleting the config comes last because every later check would fail on it;
                // Dispose deletes it again.
                File.Delete(Path.Combine(UpdateEnvironment.BaseDir, "AppUpdateConfig.dll"));
                Assert.Contains("更新配置文件不存在", new UpdateChecker().CheckNewVersion("320105", "", "").Message);
            }
        }

        [Fact]
        public void StagedUpdaterAndConfigAreSwappedInBeforeTheCheck()
        {
            using (var env = new UpdateEnvironment())
            {
                string dir = UpdateEnvironment.BaseDir;
                File.WriteAllText(Path.Combine(dir, "BranoVex.exe"), "old");
                File.WriteAllText(Path.Combine(dir, "BranoVex.exe.new"), "new");
                var staged = UpdateEnvironment.Config;
                staged.Version = "2.0.0.0";
                // The original is copied aside, the staged config is written under the live name
                // and renamed to .new, and then the copy is moved back, since Write targets the
                // live file name.
                File.Copy(Path.Combine(dir, "AppUpdateConfig.dll"), Path.Combine(dir, "keep.tmp"), true);
                UpdateEnvironment.WriteConfig(staged);
                File.Move(Path.Combine(dir, "AppUpdateConfig.dll"), Path.Combine(dir, "AppUpdateConfig.dll.new"));
                File.Move(Path.Combine(dir, "keep.tmp"), Path.Combine(dir, "AppUpdateConfig.dll"));

                var result = new UpdateChecker().CheckNewVersion("320105", "", "");

                Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "BranoVex.exe")));
                Assert.False(File.Exists(Path.Combine(dir, "AppUpdateConfig.dll.new")));
                Assert.False(result.HaveNewVersion);
            }
        }

        [Fact]
        public void ReportIsSentAndRecorded()
        {
            using (var env = new UpdateEnvironment())
            {
                UpdateChecker.UploadClientInfo(false, new string('x', 200), 1500, "2.0.0.0");

                // Single() requires exactly one line, so one upload writes one report line.
                string report = File.ReadAllLines(env.Server.ReportFile).Single();
                Assert.Contains("\"ApplicationName\":\"SealApp\"", report);
                Assert.Contains("\"VersionCode\":\"2.0.0.0\"", report);
                Assert.Contains("\"UpdateSuccess\":\"False\"", report);
                // The 1500 passed in is recorded as "2".
                Assert.Contains("\"UpdateUseTime\":\"2\"", report);
                // The 200-character message is cut to its first 120 characters.
                Assert.Contains("\"UpdateMessage\":\"" + new string('x', 120) + "\"", report);
                // The region comes from the config's RegionId set by UpdateEnvironment, not from
                // the upload call.
                Assert.Contains("\"OrganizationRegionId\":\"320105\"", report);
            }
        }

        /// <summary>
        /// Runs one timer tick on the test thread by invoking the private static Timer_Elapsed with
        /// a null sender and null arguments, so no test waits for the Interval.
        /// </summary>
        static void Tick() => typeof(UpdateChecker).GetMethod("Timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });

        [Fact]
        public void TimedCheckOffersTheVersionAndStartsTheUpdater()
        {
            using (var env = new UpdateEnvironment())
            {
                string started = Path.Combine(env.ReleaseFolder, "started.txt");
                string updater = Path.Combine(UpdateEnvironment.BaseDir, "BranoVex.exe");
                // The script at the updater path writes its arguments to started.txt, and chmod
                // makes it executable so the checker can launch it.
                File.WriteAllText(updater, "#!/bin/sh\necho \"$@\" > " + started + "\n");
                System.Diagnostics.Process.Start("chmod", "+x " + updater).WaitForExit();
                var param = new CheckerParameter { Interval = 1, RegionId = "320105", ClientId = "ORG-1", ClientName = "单位" };
                string offered = null;

                // manual mode: the callback declines, so checking goes on and nothing starts
                UpdateChecker.StartChecker(param, false, v => { offered = v; return false; });
                Assert.True(UpdateChecker.CheckerRunning);
                Tick();
                Assert.Equal("2.0.0.0", offered);
                Assert.True(UpdateChecker.CheckerRunning);
                Assert.False(File.Exists(started));

                // automatic mode: the callback is told and the updater starts with AUTOUPDATE
                UpdateChecker.StartChecker(param, true, v => true);
                Tick();
                // In automatic mode the checker stops once the version has been accepted.
                Assert.False(UpdateChecker.CheckerRunning);
                // The updater runs as a separate process, so the file is polled up to 50 times at
                // 100 ms intervals.
                for (int i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(100);
                Assert.Equal("AUTOUPDATE", File.ReadAllText(started).Trim());
                UpdateChecker.StopChecker();
            }
        }

        [Fact]
        public void StartCheckerRefusesBadParameters()
        {
            // Each fault is repaired before the next one is introduced, so every assertion sees
            // exactly one bad parameter.
            Assert.Throws<ArgumentNullException>(() => UpdateChecker.StartChecker(null, false, null));
            var param = new CheckerParameter { Interval = 0, RegionId = "320105", ClientId = "1", ClientName = "n" };
            Assert.Contains("1分钟", Assert.Throws<ArgumentException>(() => UpdateChecker.StartChecker(param, false, null)).Message);
            param.Interval = 5;
            param.RegionId = "3201";
            Assert.Contains("长度不应小于6", Assert.Throws<ArgumentException>(() => UpdateChecker.StartChecker(param, false, null)).Message);
            param.RegionId = "320105";
            // A name of a single space counts as blank.
            param.ClientName = " ";
            Assert.Contains("客户端名称", Assert.Throws<ArgumentException>(() => UpdateChecker.StartChecker(param, false, null)).Message);
            param.ClientName = "n";
            // No UpdateEnvironment is open here, so the delete only makes sure the updater is
            // absent. This failure is a plain Exception, not an ArgumentException.
            File.Delete(Path.Combine(UpdateEnvironment.BaseDir, "BranoVex.exe"));
            Assert.Contains("未检测到更新执行程序", Assert.Throws<Exception>(() => UpdateChecker.StartChecker(param, false, null)).Message);
        }
    }
}
