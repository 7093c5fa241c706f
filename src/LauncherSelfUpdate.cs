/*
 * Decides whether a newer launcher should replace the running one, and starts it if so. TryStart
 * holds an exclusive lock file under the root and first tries a launcher installed earlier and
 * recorded in launcher.json. Otherwise it fetches and verifies the release manifest and downloads
 * the executable to a uniquely named file. It then checks that file's signature and version,
 * installs it under a name built from version and hash, and launches it through TryLaunch.
 * TryLaunch records the manifest only after the executable passes its hash and signature checks.
 * Every caught failure returns false, so the caller keeps running the current launcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;

namespace TorviRio.Launcher {
    internal sealed class LauncherSelfUpdate {
        private readonly BetaRelease release;
        private readonly string root;
        private readonly Version runningVersion;
        /// <summary>
        /// Receives the verified executable path; ForPlayer passes Start, and other callers can
        /// pass their own action.
        /// </summary>
        private readonly Action<string> start;

        internal LauncherSelfUpdate(BetaRelease release, string root, Version runningVersion, Action<string> start) {
            this.release = release;
            // Resolved once to an absolute path, so every file built from it stays the same if the
            // current directory changes.
            this.root = Path.GetFullPath(root);
            this.runningVersion = runningVersion;
            this.start = start;
        }

        internal static LauncherSelfUpdate ForPlayer(BetaRelease release) {
            // Uses the per-user local application data folder, and takes the assembly's own
            // version as the baseline every candidate must exceed.
            return new LauncherSelfUpdate(release, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorviRio", "Launcher"), typeof(LauncherSelfUpdate).Assembly.GetName().Version, Start);
        }

        internal Task<bool> TryStartAsync(CancellationToken token) {
            // Runs on the thread pool, so the locking, hashing and signature checks do not block
            // the calling UI thread.
            return Task.Run(() => TryStart(token));
        }

        private async Task<bool> TryStart(CancellationToken token) {
            try {
                token.ThrowIfCancellationRequested();
                BetaRelease.EnsureDirectory(root);
                String manifestPath = BetaRelease.Inside(root, "launcher.json");
                String lockPath = BetaRelease.Inside(root, "launcher.lock");
                // FileShare.None makes the lock exclusive. A second instance opening it gets an
                // IOException, which the filter turns into false, so two launchers never install
                // at once.
                using(FileStream guard = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                    BetaRelease.LauncherBlob installed = BetaRelease.ReadInstalledRelease(manifestPath)?.Launcher;
                    // Starts a launcher installed earlier without using the network, but only if
                    // it is newer than this one. The null envelope makes TryLaunch skip rewriting
                    // the manifest and check the signature in offline mode.
                    if(installed != null && Version.Parse(installed.Version) > runningVersion && TryLaunch(installed, manifestPath, null, token))
                        return true;
                    using(CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                        // The 15-second limit covers fetch, download and install together, and the
                        // caller's token can still cancel earlier.
                        timeout.CancelAfter(TimeSpan.FromSeconds(15));
                        byte[] envelope = await release.FetchManifest(timeout.Token).ConfigureAwait(false);
                        BetaRelease.LauncherBlob available = BetaRelease.VerifyManifest(envelope).Launcher;
                        // Rejects the offer when nothing is offered, when it is not newer than the
                        // running build, when it is older than the installed one, or when it has
                        // the same version but a different hash. Example: running 1.2 with 1.4
                        // installed and 1.3 offered returns false.
                        if(available == null || Version.Parse(available.Version) <= runningVersion || (installed != null && (Version.Parse(available.Version) < Version.Parse(installed.Version) || (available.Version == installed.Version && available.Hash != installed.Hash))))
                            return false;
                        // An executable for this release left by an earlier run is launched
                        // without downloading again, provided it verifies.
                        if(TryLaunch(available, manifestPath, envelope, timeout.Token)) return true;
                        String path = ExecutablePath(available);
                        // A random name keeps partial downloads from colliding with each other or
                        // with the final executable.
                        String download = BetaRelease.Inside(root, Guid.NewGuid().ToString("N") + ".download");
                        try {
                            await release.Download(available, download, 0, available.Bytes, delegate {}, delegate { return false; }, timeout.Token).ConfigureAwait(false);
                            // Signature and embedded version are checked before the file takes its
                            // final name; TryLaunch then checks the hash through VerifyFile.
                            using (FileStream candidate = File.OpenRead(download)) if(!LauncherSignature.IsValid(candidate, Version.Parse(available.Version), false)) throw new InvalidDataException("Invalid Authenticode signature or version on the launcher update.");
                            timeout.Token.ThrowIfCancellationRequested();
                            BetaRelease.InstallFile(path, delegate(String temporary) { File.Move(download, temporary); });
                            return TryLaunch(available, manifestPath, envelope, timeout.Token);
                        } finally {
                            // Runs on every path. After a successful move the download name no
                            // longer exists and File.Delete does nothing.
                            File.Delete(download);
                        }
                    }
                }
            } catch(Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is HttpRequestException || ex is OperationCanceledException || ex is SerializationException || ex is XmlException || ex is FormatException || ex is CryptographicException || ex is Win32Exception || ex is InvalidOperationException) {
                return false;
            }
        }

        /// <summary>
        /// Because both version and hash are in the name, two builds with the same version but
        /// different content never overwrite each other.
        /// </summary>
        private String ExecutablePath(BetaRelease.LauncherBlob launcher) { return BetaRelease.Inside(root, "TorviRio Launcher-" + launcher.Version + "-" + launcher.Hash + ".exe"); }

        private Boolean TryLaunch(BetaRelease.LauncherBlob launcher, String manifestPath, Byte[] envelope, CancellationToken token) {
            String path = ExecutablePath(launcher);
            if(!File.Exists(path)) return false;
            using(FileStream stream = File.OpenRead(path)) {
                // One open stream serves both checks and stays open until after the start, so the
                // file cannot be replaced between verifying and launching.
                if(!BetaRelease.VerifyFile(stream, launcher) || !LauncherSignature.IsValid(stream, Version.Parse(launcher.Version), envelope == null)) return false;
                token.ThrowIfCancellationRequested();
                // The manifest is recorded only for a freshly fetched envelope, and only after the
                // file verified.
                if(envelope != null) BetaRelease.InstallFile(manifestPath, delegate(String temporary) { File.WriteAllBytes(temporary, envelope); });
                start(path);
            }
            return true;
        }
        private static void Start(String path) {
            // UseShellExecute false starts the file directly, with its own folder as the working
            // directory.
            using (Process child = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) })) {
                if (child == null) throw new InvalidOperationException("The updated launcher did not start.");
            }
        }
    }

    internal static class LauncherSignature {
        private const String Publisher = "BriviRio Ab";
        private const UInt32 ChainExceptRoot = 0x80, CacheOnly = 0x1000, DisableWeakHashes = 0x2000;

        [StructLayout(LayoutKind.Sequential)] private struct TrustData { internal UInt32 Size; internal IntPtr PolicyCallback, SipClientData; internal UInt32 UiChoice, RevocationChecks, Type; internal IntPtr File; internal UInt32 StateAction; internal IntPtr StateData, UrlReference; internal UInt32 Flags, UiContext; internal IntPtr SignatureSettings; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct TrustFile { internal UInt32 Size; [MarshalAs(UnmanagedType.LPWStr)] internal String Path; internal IntPtr Handle, KnownSubject; }
        [DllImport("wintrust.dll", ExactSpelling = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern Int32 WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        /// <summary>
        /// Returns true only if the embedded four-part file version equals the expected one,
        /// WinVerifyTrust accepts the signature and the signer's simple name matches Publisher,
        /// ignoring case. Setting offline adds the CacheOnly flag.
        /// </summary>
        internal static Boolean IsValid(FileStream source, Version version, Boolean offline) {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(source.Name);
            if (version != new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)) return false;
            // Both the path and the caller's open handle are passed, so the check reads the same
            // file the caller holds.
            TrustFile file = new TrustFile { Size = (UInt32)Marshal.SizeOf(typeof(TrustFile)), Path = source.Name, Handle = source.SafeFileHandle.DangerousGetHandle() };
            IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            // The structure is copied to unmanaged memory because TrustData refers to it by
            // pointer. The finally block frees the marshalled path string and then the block.
            Marshal.StructureToPtr(file, filePtr, false);
            try {
                Guid action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
                TrustData data = new TrustData { Size = (UInt32)Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, RevocationChecks = 1, Type = 1, File = filePtr, Flags = ChainExceptRoot | DisableWeakHashes | (offline ? CacheOnly : 0) };
                // Any nonzero result means the signature was not accepted.
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
                // The certificate comes from the file's own signature, so the name compared is
                // that of the signer that was just verified.
                using (X509Certificate fromSigned = X509Certificate.CreateFromSignedFile(source.Name))
                using (X509Certificate2 signed = new X509Certificate2(fromSigned)) return String.Equals(signed.GetNameInfo(X509NameType.SimpleName, false), Publisher, StringComparison.OrdinalIgnoreCase);
            } catch (CryptographicException) { return false; } finally { Marshal.DestroyStructure(filePtr, typeof(TrustFile)); Marshal.FreeHGlobal(filePtr); }
        }
    }
}
