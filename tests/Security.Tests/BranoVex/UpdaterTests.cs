/*
 * Runs the separate updater build in two ways: as its own process under mono in a copied run
 * folder, and in this process through reflection into its loaded assembly for the UI and
 * file-applying paths. Each test opens an UpdateEnvironment for the server and config, then checks
 * the results on disk: unpacked files, the version in the run folder's config, the server's report
 * file and the main program's restart marker. The interactive test drives FrmMain's UI thread
 * through Invoke and BeginInvoke. Tests that place files in the program folder remove them in
 * finally blocks, because Dispose does not cover those files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using AppUpdateLib;
using Security.Tests.AppUpdateLib;
using Xunit;

namespace Security.Tests.BranoVex
{
    [Collection("program folder")]
    public class UpdaterTests
    {
        /// <summary>BranoVex's build output (tests/Security.Tests/bin/CONFIG/net48 → BranoVex/bin/CONFIG/net48).</summary>
        static readonly string UpdaterBuild = Path.GetFullPath(Path.Combine(UpdateEnvironment.BaseDir, "..", "..", "..", "..", "..", "BranoVex", "bin",
            new DirectoryInfo(UpdateEnvironment.BaseDir).Parent.Name, "net48"));

        /// <summary>
        /// UpdaterBuild climbs five ".." steps from net48 through CONFIG, bin, Security.Tests and
        /// tests to the folder holding BranoVex, and BaseDir's parent folder name supplies the same
        /// CONFIG. The assembly is loaded once for reflection into Program and FrmMain.
        /// </summary>
        static readonly Assembly Updater = Assembly.LoadFrom(Path.Combine(UpdaterBuild, "BranoVex.exe"));

        /// <summary>A run folder laid out as in the field: the updater, its libraries, the settings and the main program.</summary>
        static string NewRunFolder(UpdateEnvironment env)
        {
            // The run folder sits inside the release folder, so the environment's Dispose removes
            // it.
            string run = Path.Combine(env.ReleaseFolder, "run");
            Directory.CreateDirectory(run);
            foreach (var file in Directory.GetFiles(UpdaterBuild)) File.Copy(file, Path.Combine(run, Path.GetFileName(file)));
            // The run folder gets its own copy of the config, so the process under test updates
            // that copy and leaves the program folder's copy alone.
            File.Copy(Path.Combine(UpdateEnvironment.BaseDir, "AppUpdateConfig.dll"), Path.Combine(run, "AppUpdateConfig.dll"));
            // The script carries the config's MainApplicationName and leaves main-started.txt
            // beside itself when it is launched.
            File.WriteAllText(Path.Combine(run, "SealMain.exe"), "#!/bin/sh\necho started > \"$(dirname \"$0\")/main-started.txt\"\n");
            Process.Start("chmod", "+x " + Path.Combine(run, "SealMain.exe")).WaitForExit();
            return run;
        }

        static void RunUpdater(string run, string args)
        {
            // The working directory is the run folder, so the updater finds its config and files
            // there. A run longer than 60 seconds or a non-zero exit code fails the test.
            using (var p = Process.Start(new ProcessStartInfo("mono", "BranoVex.exe " + args) { WorkingDirectory = run, UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(60000), "the updater did not finish");
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>
        /// The config file is gzip-compressed XML, so it is decompressed and deserialized to read
        /// its Version.
        /// </summary>
        static string RunVersion(string run) => ((AppUpdateConfig)BufferHelper.XmlBufferDeserialize(
            BufferHelper.GzipDecompress(File.ReadAllBytes(Path.Combine(run, "AppUpdateConfig.dll"))), typeof(AppUpdateConfig))).Version;

        [Fact]
        public void SilentUpdateUnpacksRecordsReportsAndRestarts()
        {
            // The release names ClashTool.exe as a clashing process.
            using (var env = new UpdateEnvironment(clashProcess: "ClashTool.exe"))
            {
                string run = NewRunFolder(env);
                // the clashing program and a copy of the main program run as a shell's children, not as this process's
                var shell = Process.Start(new ProcessStartInfo("bash", "-c 'for p in ClashTool SealMain; do cp /bin/sleep $p.exe; ./$p.exe 60 & done; wait'")
                    { WorkingDirectory = env.ReleaseFolder, UseShellExecute = false });
                // Both programs are copies of sleep named after the clash process and the main
                // program, and they run for 60 seconds unless ended. The loop waits up to five
                // seconds for SealMain to appear before the updater runs.
                for (int i = 0; i < 50 && Process.GetProcessesByName("SealMain").Length == 0; i++) Thread.Sleep(100);

                RunUpdater(run, "AUTOUPDATE");
                // The shell's wait returns only when both children end, so its exit within five
                // seconds shows that the updater closed them.
                Assert.True(shell.WaitForExit(5000), "the running programs were not closed");

                Assert.Equal("release 2.0.0.0", File.ReadAllText(Path.Combine(run, "NEWS.txt")));
                // The 3000-byte plugin must arrive byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(env.ReleaseFolder, "files", "plugins", "plugin.dat")), File.ReadAllBytes(Path.Combine(run, "plugins", "plugin.dat")));
                Assert.Equal("2.0.0.0", RunVersion(run));
                Assert.Contains("\"UpdateSuccess\":\"True\"", File.ReadAllText(env.Server.ReportFile));
                // The updater restarts the main program, whose marker file is polled for up to
                // five seconds.
                for (int i = 0; i < 50 && !File.Exists(Path.Combine(run, "main-started.txt")); i++) Thread.Sleep(100);
                Assert.True(File.Exists(Path.Combine(run, "main-started.txt")));
            }
        }

        [Fact]
        public void SilentUpdaterLeavesAnUpToDateOrUnreachableSetupAlone()
        {
            using (var env = new UpdateEnvironment("1.0.0.0"))
            {
                string run = NewRunFolder(env);
                // the exit from the check thread fails natively only now and then, so it is run three times
                for (int i = 0; i < 3; i++) RunUpdater(run, "AUTOUPDATE");
                Assert.False(File.Exists(Path.Combine(run, "NEWS.txt")));
                Assert.Equal("1.0.0.0", RunVersion(run));

                // With the server stopped the check cannot connect. Here the dashed lowercase
                // argument is used, and the failure goes to UpdateError.log instead of a report.
                env.Server.Stop();
                RunUpdater(run, "-autoupdate");
                Assert.Contains("[检测版本]", File.ReadAllText(Path.Combine(run, "UpdateError.log")));
                Assert.False(File.Exists(env.Server.ReportFile));
            }
        }

        /// <summary>Runs the updater's Main in this process on a UI thread; returns that thread.</summary>
        static Thread StartMain(params string[] args)
        {
            // Main is private and static, and the args array is passed as one object.
            var thread = new Thread(() => Updater.GetType("BranoVex.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }));
            // Windows Forms needs a single-threaded apartment for the form's thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Reads a private instance field by name, used here for the form's controls.
        /// </summary>
        static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        [Fact]
        public void InteractiveUpdateWaitsForTheButtonThenApplies()
        {
            using (var env = new UpdateEnvironment())
            {
                // Forces interactive mode through FrmMain's static AutoUpdate field.
                Updater.GetType("BranoVex.FrmMain").GetField("AutoUpdate").SetValue(null, false);
                var main = StartMain();
                Form form = null;
                Control apply = null;
                // the download is done when the tips give way to the apply button
                Func<bool> waiting = () => !form.Text.StartsWith("签章客户端更新 V") || !apply.Visible || Field<Control>(form, "labTips").Visible;
                // Polls up to 300 times at 100 ms intervals: first it finds FrmMain among the open
                // forms and reads its button, then it runs the waiting check through Invoke on the
                // form's own thread until the title, button and tips show the download has
                // finished.
                for (int i = 0; i < 300 && (apply == null || !form.IsHandleCreated || (bool)form.Invoke(waiting)); i++)
                {
                    Thread.Sleep(100);
                    form = form ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "FrmMain");
                    if (form != null) apply = Field<Control>(form, "wimgBtnComplete");
                }
                Assert.False((bool)form.Invoke(waiting), "the apply button was not shown");
                // The download leaves exactly one UBG_*.gzip package in Update and does not apply
                // it yet.
                Assert.Single(Directory.GetFiles(Path.Combine(UpdateEnvironment.BaseDir, "Update"), "UBG_*.gzip"));
                Assert.False(File.Exists(Path.Combine(UpdateEnvironment.BaseDir, "NEWS.txt")));

                try
                {
                    // the click ends with a message box; close it as a person would
                    form.BeginInvoke((Action)(() => apply.GetType().GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(apply, new object[] { EventArgs.Empty })));
                    // BeginInvoke queues the click and returns at once, so this thread can go on
                    // closing the message boxes the click opens.
                    for (int i = 0; i < 100 && main.IsAlive; i++)
                    {
                        Thread.Sleep(100);
                        // On every pass, all open forms other than FrmMain are closed, until
                        // Main's thread ends.
                        try { form.BeginInvoke((Action)(() => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) box.Close(); })); }
                        catch (InvalidOperationException) { } // the updater has closed
                    }
                    Assert.True(main.Join(10000));
                    Assert.Equal("release 2.0.0.0", File.ReadAllText(Path.Combine(UpdateEnvironment.BaseDir, "NEWS.txt")));
                    Assert.Equal("2.0.0.0", UpdateEnvironment.Config.Version);
                    Assert.Contains("\"VersionCode\":\"2.0.0.0\"", File.ReadAllText(env.Server.ReportFile));
                }
                finally
                {
                    // The update placed NEWS.txt and plugins in the program folder, which Dispose
                    // does not delete.
                    File.Delete(Path.Combine(UpdateEnvironment.BaseDir, "NEWS.txt"));
                    Directory.Delete(Path.Combine(UpdateEnvironment.BaseDir, "plugins"), true);
                }
            }
        }

        [Fact]
        public void SecondUpdaterForTheSameApplicationDoesNotStart()
        {
            using (var env = new UpdateEnvironment())
            using (var held = new Mutex(true, "BranoVexSealApp"))
            {
                // With the named mutex held, Main returns within ten seconds without opening
                // FrmMain or creating Update.
                var main = StartMain();
                Assert.True(main.Join(10000));
                Assert.Empty(Application.OpenForms.Cast<Form>().Where(f => f.Name == "FrmMain"));
                Assert.False(Directory.Exists(Path.Combine(UpdateEnvironment.BaseDir, "Update")));
            }
        }

        [Fact]
        public void UpdateFilesLandInTheFolderAndPackageEntriesOutsideAreSkipped()
        {
            // Builds an Update folder by hand: a package of FileBagData entries, serialized with
            // BinaryFormatter and gzipped under a UBG_ name, plus one loose file.
            string update = Path.Combine(UpdateEnvironment.BaseDir, "Update");
            Directory.CreateDirectory(update);
            // The second entry's relative path climbs out of the program folder with "..".
            var bag = new[]
            {
                new FileBagData { FileName = "inside.txt", RelativePath = "inside.txt", Data = new byte[] { 1 } },
                new FileBagData { FileName = "outside.txt", RelativePath = Path.Combine("..", "outside.txt"), Data = new byte[] { 2 } },
            };
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, bag);
                File.WriteAllBytes(Path.Combine(update, "UBG_test.gzip"), BufferHelper.GzipCompress(ms.ToArray()));
            }
            File.WriteAllText(Path.Combine(update, "loose.txt"), "3");
            try
            {
                using (var form = (Form)Activator.CreateInstance(Updater.GetType("BranoVex.FrmMain")))
                {
                    // UseUpdate is called directly on a form that is never shown.
                    form.GetType().GetMethod("UseUpdate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                }
                Assert.True(File.Exists(Path.Combine(UpdateEnvironment.BaseDir, "inside.txt")));
                // The loose file in Update is copied as well.
                Assert.Equal("3", File.ReadAllText(Path.Combine(UpdateEnvironment.BaseDir, "loose.txt")));
                // The entry that points outside the folder is skipped and never written to
                // BaseDir's parent.
                Assert.False(File.Exists(Path.Combine(UpdateEnvironment.BaseDir, "..", "outside.txt")));
            }
            finally
            {
                File.Delete(Path.Combine(UpdateEnvironment.BaseDir, "inside.txt"));
                File.Delete(Path.Combine(UpdateEnvironment.BaseDir, "loose.txt"));
                Directory.Delete(update, true);
            }
        }
    }
}
