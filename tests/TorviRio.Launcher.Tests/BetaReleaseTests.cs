/*
 * Tests the release flow against manifests and bodies the publisher did not sign: an install
 * through LauncherUpdate and a self-update must end without installing or starting anything, and a
 * download must keep the existing file when the served body doesn't match. Further tests feed
 * VerifyManifest and ReadInstalledRelease empty, oversized and incomplete input, and check that
 * Inside refuses a path that leaves its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TorviRio.Launcher
{
    public class BetaReleaseTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task InstallEndsInErrorWithoutAManifestSignedByThePublisher(bool served)
        {
            using (var sandbox = new Sandbox())
            {
                // With served false the server has no manifest and answers 404, so both a missing
                // and an unsigned manifest are covered.
                if (served)
                    File.WriteAllText(Path.Combine(sandbox.ServerFolder, BetaRelease.ManifestFile), sandbox.UnsignedManifest());
                LauncherUpdate update = LauncherUpdate.Start(sandbox.Release());
                LauncherUpdate.UpdateStatus status = null;
                // Polls every 25 ms, at most 400 times or about 10 seconds, until the status
                // leaves the checking, verifying and downloading phases.
                for (int poll = 0; poll < 400 && (status == null || status.Phase == "checking" || status.Phase == "verifying" || status.Phase == "downloading"); poll++)
                {
                    await Task.Delay(25);
                    status = update.ReadStatus();
                }
                update.CleanUp();
                Assert.Equal("error", status?.Phase);
                // Neither a folder named by the release number under root nor a manifest copy may
                // appear.
                Assert.False(Directory.Exists(Path.Combine(sandbox.Root, Sandbox.ReleaseNumber.ToString())));
                Assert.False(File.Exists(Path.Combine(sandbox.Root, BetaRelease.ManifestFile)));
            }
        }

        [Fact]
        public async Task SelfUpdateStartsNothingFromAManifestNotSignedByThePublisher()
        {
            using (var sandbox = new Sandbox())
            {
                File.WriteAllText(Path.Combine(sandbox.ServerFolder, BetaRelease.ManifestFile), sandbox.UnsignedManifest());
                bool started = false;
                // The delegate only records whether it is called.
                var selfUpdate = new LauncherSelfUpdate(sandbox.Release(), sandbox.PathOf("launcher"), new Version(1, 0, 0, 0), path => started = true);
                Assert.False(await selfUpdate.TryStartAsync(CancellationToken.None));
                Assert.False(started);
            }
        }

        [Fact]
        public async Task DownloadWritesTheVerifiedFileAndGoesOnAfterAPause()
        {
            using (var sandbox = new Sandbox())
            {
                byte[] body = Sandbox.Bytes(300 * 1024, 1);
                BetaRelease.Blob blob = sandbox.Serve(body);
                string path = sandbox.PathOf("game.bin");
                var phases = new List<string>();
                bool paused = true;
                // paused starts true, and the &= clears it once the callback has seen a phase
                // named paused, so the predicate answers true until the download reports pausing
                // and false afterwards.
                await sandbox.Release().Download(blob, path, 0, blob.Bytes, (phase, done, total) => { phases.Add(phase); paused &= phase != "paused"; }, () => paused, CancellationToken.None);
                Assert.Equal(body, File.ReadAllBytes(path));
                // Distinct keeps first appearances in order, so the first phase must be paused and
                // the next new one downloading.
                Assert.Equal(new[] { "paused", "downloading" }, phases.Distinct().Take(2));
            }
        }

        /// <summary>
        /// The server holds, under the signed hash, a body of the signed size with other bytes, or a
        /// body one byte longer than signed.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public async Task DownloadRefusesABodyThatIsNotTheSignedFile(int extraBytes)
        {
            using (var sandbox = new Sandbox())
            {
                var blob = new BetaRelease.Blob { Bytes = 1000, Hash = Sandbox.Hash(Sandbox.Bytes(1000, 1)) };
                // extraBytes 0 gives a 1000-byte body of seed 2 under the seed-1 hash; 1 gives a
                // 1001-byte body.
                File.WriteAllBytes(sandbox.Served(blob.Hash), Sandbox.Bytes(1000 + extraBytes, 2));
                string path = sandbox.PathOf("game.bin");
                File.WriteAllText(path, "installed");
                await Assert.ThrowsAsync<InvalidDataException>(() => sandbox.Release().Download(blob, path, 0, blob.Bytes, delegate { }, () => false, CancellationToken.None));
                // The refused body must neither replace the installed file nor leave a .part file
                // in the sandbox folder.
                Assert.Equal("installed", File.ReadAllText(path));
                Assert.Empty(Directory.GetFiles(sandbox.Folder, "*.part"));
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("{\"payload\":null,\"signature\":\"AAAA\"}")]
        [InlineData("{\"payload\":\"{}\",\"signature\":null}")]
        [InlineData(null)]
        public void VerifyManifestRefusesAnEmptyOversizedOrIncompleteEnvelope(string manifest)
        {
            // Null selects 64 x 1024 + 1 = 65537 zero bytes, one past 64 KiB.
            byte[] bytes = manifest == null ? new byte[64 * 1024 + 1] : Encoding.UTF8.GetBytes(manifest);
            Assert.Throws<InvalidDataException>(() => BetaRelease.VerifyManifest(bytes));
        }

        [Fact]
        public void ReadInstalledReleaseGivesNullForAMissingOversizedOrBadlySignedFile()
        {
            using (var sandbox = new Sandbox())
            {
                string path = sandbox.PathOf(BetaRelease.ManifestFile);
                Assert.Null(BetaRelease.ReadInstalledRelease(path));
                File.WriteAllBytes(path, new byte[64 * 1024 + 1]);
                Assert.Null(BetaRelease.ReadInstalledRelease(path));
                File.WriteAllText(path, sandbox.UnsignedManifest());
                Assert.Null(BetaRelease.ReadInstalledRelease(path));
            }
        }

        [Fact]
        public void InsideRefusesANameThatLeavesItsFolder()
        {
            string folder = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "torvirio-inside"));
            // The name climbs out of folder through .. before naming the game file.
            Assert.Throws<InvalidDataException>(() => BetaRelease.Inside(folder, Path.Combine("..", "outside", BetaRelease.GameFile)));
        }
    }
}
