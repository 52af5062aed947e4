/*
 * Runs SingleDownLoader end to end against the test update environment. Each test asks
 * UpdateChecker for the current version and downloads that version's package to a file in a down
 * folder under the release folder. The helper waits until the loader raises its completion event
 * or its exception event. One test checks the progress reports and the unpacked package contents,
 * and the other passes a corrupted signature and expects an error with no file left on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AppUpdateLib;
using Xunit;

namespace Security.Tests.AppUpdateLib
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, so these tests never touch the shared
    /// program folder at the same time as another test in that collection.
    /// </summary>
    [Collection("program folder")]
    public class SingleDownLoaderTests
    {
        /// <summary>
        /// Collects every downloaded-size value that is reported. If neither the completion event
        /// nor the exception event fires within 30 seconds, the test fails at the assertion.
        /// </summary>
        static (bool done, string error, List<long> progress) Download(LastVersonCommandResult version, string signature, string file)
        {
            var progress = new List<long>();
            var finished = new ManualResetEvent(false);
            bool done = false;
            string error = null;
            var loader = new SingleDownLoader(version.Version.BagUrl, file, signature, 1024, version.Version.BagSize);
            loader.DownedSize += (name, down, total) => progress.Add(down);
            loader.DownComplete += name => { done = true; finished.Set(); };
            loader.DownException += (s, e) => { error = e.Exception.Message; finished.Set(); };
            loader.Start();
            Assert.True(finished.WaitOne(30000));
            return (done, error, progress);
        }

        [Fact]
        public void PackageIsDownloadedInBlocksAndChecked()
        {
            using (var env = new UpdateEnvironment())
            {
                var version = new UpdateChecker().CheckNewVersion(UpdateEnvironment.Config);
                string file = Path.Combine(env.ReleaseFolder, "down", "bag.gzip");

                var (done, error, progress) = Download(version, version.Version.BagSignature, file);

                Assert.True(done, error);
                // More than one progress report shows the package arrived in several pieces, and
                // the last report must equal the advertised BagSize.
                Assert.True(progress.Count > 1);
                Assert.Equal(version.Version.BagSize, progress.Last());
                var bag = BufferHelper.DecompressFolder(File.ReadAllBytes(file));
                Assert.Equal(new[] { "NEWS.txt", Path.Combine("plugins", "plugin.dat") }, bag.Select(b => b.RelativePath));
                Assert.Equal(3000, bag[1].Data.Length);
            }
        }

        [Fact]
        public void WrongSignatureRaisesDownException()
        {
            using (var env = new UpdateEnvironment())
            {
                var version = new UpdateChecker().CheckNewVersion(UpdateEnvironment.Config);
                string file = Path.Combine(env.ReleaseFolder, "down", "bag.gzip");

                // Replaces the first two hex characters of the signature with "00" so the check
                // must fail.
                var (done, error, _) = Download(version, "00" + version.Version.BagSignature.Substring(2), file);

                Assert.False(done);
                Assert.Contains("签名校验失败", error);
                // A download whose signature check fails must not leave the target file behind.
                Assert.False(File.Exists(file));
            }
        }
    }
}
