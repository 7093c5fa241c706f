/*
 * Installs and updates the closed beta under a per-user folder, with one subfolder per release
 * number. InstallAsync holds an exclusive lock file, fetches the signed manifest with
 * FetchManifest, checks it with VerifyManifest, and compares it with the manifest saved by the
 * last successful install. Each file whose checksum does not already match is then handled in one
 * of three ways: copied from the previous release folder, rebuilt through an asset pack patch, or
 * downloaded by Download. Every write goes to a temporary .part file, which ReplaceFile swaps in
 * only after its SHA-256 matches. The signed manifest is saved last, so an interrupted run leaves
 * the old manifest as the record of what is installed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorviRio.Launcher
{
    /// <summary>
    /// Verifies and installs files for the closed beta.  The bundled launcher
    /// contains only the public key, so a compromised server cannot make it
    /// accept files that were not signed.
    /// </summary>
    internal sealed class BetaRelease
    {
        internal const string GameFile = "TorviRio Beta.exe";
        internal const string PackFile = "assets.rotpak";
        internal const string ManifestFile = "release.json";
        /// <summary>
        /// One GiB, used as the size ceiling for the pack entry in RequiredFiles and for the base
        /// pack that a patch recipe names.
        /// </summary>
        internal const long MaximumPackBytes = 1L * 1024 * 1024 * 1024;

        // RSA-3072 public modulus, base64.  The matching exponent is 65537 (AQAB).
        private const string Modulus = "ofODvrQA/qhrFOa4EyZcQBVt5v2/cEVk0bV0snkzU+uPBohSEuTXD2RdMylvtB4LTyP3yKzdp1UW/p5DgMXdVsP4tXDWH5YAYy2Su5j+uGTio23qQo6e2FK6WQF5XVaWbrTxHXSHY+urcoRTdldKLCzSxKRe/UrKL6pjlrsxAS9hcp8GmllF8ujtah48MqKFUChgwJ6+kBg9ClNSp7MygVWvsnge7plO0TnNVfYJNDAOzLrmIfE3Ap0yu5/Igwv28PUk2AXG30hmZBZLwTTN6SCII4/kZ/M6lUEM6zAl1WMo3ZYLR6iusmqK/zyZdexskI1QxkGcAzDX8OAAQFymU+UUvZINo23SainQ/qIKq7Zb1X0+XJTiFi8vldhOGtw0rn7HtVL1wBVeWwm8bvHdqJrjrOnRgy5S4+5r64lmfLNM56bwQP+yKjmspria2NMHRQ+K5OTqexiI08s8DN2Xe1wpSfT6kLp5ofnzcJb9Rz+r/vLTseZsfFj+sRsqFWdX";
        private const string Channel = "torvirio-closed-beta";
        /// <summary>
        /// Lowest release number VerifyManifest accepts; lower numbers are rejected as an
        /// unexpected format.
        /// </summary>
        private const long FirstBetaRelease = 2026120801;
        /// <summary>
        /// 64 KiB cap on the manifest, applied both to the download and to the copy read back from
        /// disk.
        /// </summary>
        private const int MaxManifestSize = 64 * 1024;
        private const long MaximumLauncherBytes = 16L * 1024 * 1024;

        /// <summary>
        /// Base for every request: the manifest resolves directly under it, and file bodies resolve
        /// under "files/" by their hash. The trailing slash keeps the last segment when relative
        /// URIs are resolved against it.
        /// </summary>
        private static readonly Uri Origin = new Uri("https://torvirio.example/updater/beta/");
        /// <summary>
        /// Requires exactly 64 lowercase hex digits. \A and \z anchor the whole string, so a
        /// trailing newline cannot pass as $ would allow.
        /// </summary>
        private static readonly Regex Sha256 = new Regex("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// The exact set of names a release may list, each mapped to its size ceiling.
        /// VerifyManifest also requires the count to match and the names to be distinct, so a
        /// release can neither add nor omit a file. Names compare ordinally, so case must match
        /// exactly.
        /// </summary>
        private static readonly Dictionary<string, long> RequiredFiles = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            { GameFile, 96L * 1024 * 1024 },
            { PackFile, MaximumPackBytes },
            { "vcruntime140.dll", 4L * 1024 * 1024 },
            { "vcruntime140_1.dll", 4L * 1024 * 1024 },
            { "licenses/ThirdPartyNotices.txt", 1L * 1024 * 1024 }
        };
        /// <summary>
        /// Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode instead of
        /// fetching from another location.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        private readonly string root;
        private readonly HttpClient http;

        /// <summary>
        /// The root is normalized to a full path so that Inside's prefix check compares it against
        /// other normalized paths.
        /// </summary>
        internal BetaRelease(string root, HttpClient http = null)
        {
            this.root = Path.GetFullPath(root);
            this.http = http ?? Http;
        }

        internal static BetaRelease ForPlayer()
        {
            return new BetaRelease(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorviRio", "ClosedBeta"));
        }

        /// <summary>
        /// report receives a phase name, bytes done and bytes expected. paused is polled during
        /// transfers. The result is the full path of the game executable inside the new release
        /// folder.
        /// </summary>
        internal async Task<string> InstallAsync(Action<string, long, long> report, Func<bool> paused, CancellationToken cancellationToken)
        {
            EnsureDirectory(root);
            string lockPath = Path.Combine(root, "install.lock");
            RejectReparsePoint(lockPath);
            // FileShare.None makes a second concurrent install fail to open the lock with an
            // IOException. The lock is held until the method returns, so two runs never write the
            // same folders.
            using (var installLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                report("checking", 0, 0);
                byte[] signedManifest = await FetchManifest(cancellationToken).ConfigureAwait(false);
                Release release = VerifyManifest(signedManifest);
                string manifestPath = Path.Combine(root, ManifestFile);
                Release installed = ReadInstalledRelease(manifestPath);
                // A lower number is a downgrade and is refused. The same number is accepted only
                // if every offered file matches an installed entry by name, size and hash.
                // Example: with release 5 installed, an offer of 4 throws, 5 with a changed hash
                // throws, and 6 proceeds.
                if (installed != null && (release.Number < installed.Number || release.Number == installed.Number && !SameFiles(release, installed)))
                    throw new InvalidDataException("The update conflicts with the installed beta release.");

                string directory = ReleaseDirectory(release);
                EnsureDirectory(directory);
                report("verifying", 0, 0);
                // Only files whose copy in the new release folder fails the size or hash check are
                // processed, so a rerun after an interruption skips files that already finished.
                ReleaseFile[] staleFiles = release.Files.Where(file => !VerifyFile(Inside(directory, file.Name), file)).ToArray();
                // total counts the bytes expected to transfer and shrinks as files are reused or
                // patched. Example: stale files of 10 and 90 MB give a total of 100; copying the
                // 10 MB file from the previous release lowers it to 90.
                long total = staleFiles.Sum(file => file.Bytes), completed = 0;
                foreach (ReleaseFile file in staleFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string path = Inside(directory, file.Name);
                    EnsureDirectory(Path.GetDirectoryName(path));
                    // The same entry in the previous release's folder, or null on a first install.
                    string local = installed == null ? null : Inside(ReleaseDirectory(installed), file.Name);
                    // local equals path when the installed number equals the new one, because both
                    // then share one folder; copying a file onto itself is skipped.
                    if (local != null && !string.Equals(local, path, StringComparison.OrdinalIgnoreCase) && VerifyFile(local, file))
                    {
                        // Reuse the unchanged file from the installed release.
                        InstallFile(path, temporary => File.Copy(local, temporary));
                        total -= file.Bytes;
                        continue;
                    }

                    // Patching applies only to entries with a recipe, which VerifyManifest allows
                    // only on the pack. It also needs an existing copy in either folder;
                    // File.Exists returns false for a null local.
                    if (file.Recipe != null && (File.Exists(path) || File.Exists(local)))
                    {
                        string installedPackHash = installed?.Files.SingleOrDefault(item => item.Name == PackFile)?.Hash;
                        AssetPackPatch patch = await AssetPackPatch.PlanAsync(http, new Uri(Origin, "files/" + file.Recipe.Hash),
                            file.Recipe, file, path, local, installedPackHash, cancellationToken).ConfigureAwait(false);
                        if (patch != null)
                        {
                            long patchDownloadBytes = patch.DownloadBytes;
                            // While patching, this file's full size in the progress total is
                            // replaced by the patch download size. Example: total 500, file 400
                            // and patch 30 give patchTotal 130.
                            long patchTotal = total - file.Bytes + patchDownloadBytes;
                            string temporary = TemporaryPath(path);
                            try
                            {
                                bool patched;
                                using (patch)
                                {
                                    patched = await patch.WriteAsync(http, new Uri(Origin, "files/" + file.Hash), file.Bytes, temporary,
                                        (phase, writtenBytes) => report(phase, completed + writtenBytes, patchTotal), paused, cancellationToken).ConfigureAwait(false);
                                }
                                // When WriteAsync returns false, the finally block deletes the
                                // temporary file and the loop falls through to a full download.
                                if (patched)
                                {
                                    if (!VerifyFile(temporary, file))
                                        throw new InvalidDataException("Patched assets did not match the signed release.");
                                    // Cancellation is checked after verification but before the
                                    // swap, so a cancelled run never replaces the target.
                                    cancellationToken.ThrowIfCancellationRequested();
                                    ReplaceFile(temporary, path);
                                    total = patchTotal;
                                    completed += patchDownloadBytes;
                                    continue;
                                }
                            }
                            finally
                            {
                                // After a successful ReplaceFile the temporary file no longer
                                // exists, and File.Delete does nothing for a missing file.
                                File.Delete(temporary);
                            }
                        }
                    }

                    await Download(file, path, completed, total, report, paused, cancellationToken).ConfigureAwait(false);
                    completed += file.Bytes;
                }

                // This final pass rechecks every file, including those that matched at the start,
                // before the manifest is written.
                report("verifying", total, total);
                cancellationToken.ThrowIfCancellationRequested();
                if (release.Files.Any(file => !VerifyFile(Inside(directory, file.Name), file)))
                    throw new InvalidDataException("The installed beta files did not pass verification.");
                // Writing the raw signed bytes last marks this release as installed.
                // ReadInstalledRelease verifies the signature again on the next run.
                InstallFile(manifestPath, temporary => File.WriteAllBytes(temporary, signedManifest));
                return Inside(directory, GameFile);
            }
        }

        private string ReleaseDirectory(Release release)
        {
            // Invariant culture keeps the folder name as plain digits on every locale.
            return Inside(root, release.Number.ToString(CultureInfo.InvariantCulture));
        }

        private static bool SameFiles(Release first, Release second)
        {
            // Checks that each entry of first has a matching entry in second by name, size and
            // hash.
            return first.Files.All(file => second.Files.Any(other => file.Name == other.Name && file.Bytes == other.Bytes && file.Hash == other.Hash));
        }

        internal async Task<byte[]> FetchManifest(CancellationToken cancellationToken)
        {
            // ResponseHeadersRead streams the body, so the size cap can stop the read before an
            // oversized body is buffered.
            using (HttpResponseMessage response = await http.GetAsync(new Uri(Origin, ManifestFile), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Disposing the response on cancellation aborts a read that is blocked on the
                // network.
                using (cancellationToken.Register(response.Dispose))
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[4096];
                    int count;
                    while ((count = await source.ReadAsync(chunk, 0, chunk.Length, cancellationToken).ConfigureAwait(false)) != 0)
                    {
                        // The cap is checked before writing, so the buffer never grows past 64
                        // KiB.
                        if (buffer.Length + count > MaxManifestSize)
                            throw new InvalidDataException("The beta release manifest is too large.");
                        buffer.Write(chunk, 0, count);
                    }
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// The file is requested by its hash. completed and total serve only progress reporting,
        /// and the target is replaced only after the whole body verifies.
        /// </summary>
        internal async Task Download(Blob file, string path, long completed, long total, Action<string, long, long> report, Func<bool> paused, CancellationToken cancellationToken)
        {
            string temporary = TemporaryPath(path);
            try
            {
                using (HttpResponseMessage response = await http.GetAsync(new Uri(Origin, "files/" + file.Hash), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // A missing Content-Length is allowed; the received-byte check below still
                    // bounds the body.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength != file.Bytes)
                        throw new InvalidDataException("The beta download size did not match the signed release.");
                    using (cancellationToken.Register(response.Dispose))
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        byte[] chunk = new byte[128 * 1024];
                        long received = 0;
                        while (true)
                        {
                            // While paused, the loop reports every 150 ms and keeps the response
                            // open. Passing the token to Task.Delay lets cancellation end a pause.
                            while (paused())
                            {
                                report("paused", completed + received, total);
                                await Task.Delay(150, cancellationToken).ConfigureAwait(false);
                            }
                            report("downloading", completed + received, total);
                            int count = await source.ReadAsync(chunk, 0, chunk.Length, cancellationToken).ConfigureAwait(false);
                            if (count == 0) break;
                            received += count;
                            // Bytes beyond the signed size are never written. A short body is
                            // caught by the length check in VerifyFile.
                            if (received > file.Bytes)
                                throw new InvalidDataException("The beta download exceeds the signed size.");
                            await output.WriteAsync(chunk, 0, count, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
                report("verifying", completed + file.Bytes, total);
                if (!VerifyFile(temporary, file))
                    throw new InvalidDataException("The beta download did not match the signed checksum.");
                cancellationToken.ThrowIfCancellationRequested();
                ReplaceFile(temporary, path);
            }
            finally { File.Delete(temporary); }
        }

        /// <summary>
        /// Returns null instead of throwing when the saved manifest is missing, larger than 64 KiB,
        /// shorter than its length, malformed or badly signed. The caller then treats the install
        /// as a fresh one with no previous folder to copy from.
        /// </summary>
        internal static Release ReadInstalledRelease(string path)
        {
            RejectReparsePoint(path);
            if (!File.Exists(path)) return null;
            using (FileStream source = File.OpenRead(path))
            {
                if (source.Length > MaxManifestSize) return null;
                // The cast cannot overflow, because the length is at most 64 KiB here.
                byte[] bytes = new byte[(int)source.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int count = source.Read(bytes, read, bytes.Length - read);
                    // A zero read means the file shrank while it was being read.
                    if (count == 0) return null;
                    read += count;
                }
                try { return VerifyManifest(bytes); }
                catch (Exception ex) when (ex is InvalidDataException || ex is SerializationException || ex is FormatException || ex is CryptographicException) { return null; }
            }
        }

        /// <summary>
        /// Checks run in this order: size, envelope parse, RSA check over the UTF-8 bytes of the
        /// payload string, then parsing and field rules. The payload is parsed only after its
        /// signature passes.
        /// </summary>
        internal static Release VerifyManifest(byte[] bytes)
        {
            if (bytes.Length == 0 || bytes.Length > MaxManifestSize)
                throw new InvalidDataException("Invalid beta release manifest size.");
            Envelope envelope = Deserialize<Envelope>(bytes);
            if (envelope?.Payload == null || envelope.Signature == null)
                throw new InvalidDataException("Invalid beta release signature envelope.");
            // Malformed base64 throws FormatException, which ReadInstalledRelease catches.
            byte[] payload = Encoding.UTF8.GetBytes(envelope.Payload), signature = Convert.FromBase64String(envelope.Signature);
            using (var rsa = new RSACryptoServiceProvider(3072, new CspParameters(24)))
            {
                // Keeps the imported key from being stored in a key container.
                rsa.PersistKeyInCsp = false;
                // 24 is PROV_RSA_AES, which supports SHA-256 signatures. Only the public key is imported.
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = new byte[] { 1, 0, 1 } });
                // 384 bytes equals 3072 bits, the size of every signature made with this key.
                if (signature.Length != 384 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("The beta release signature is invalid.");
            }
            Release release = Deserialize<Release>(payload);
            // The count check, combined with the per-name uniqueness check below, forces the
            // release to list exactly the names in RequiredFiles.
            if (release == null || release.Schema != 1 || release.Channel != Channel || release.Number < FirstBetaRelease || release.Files == null || release.Files.Length != RequiredFiles.Count)
                throw new InvalidDataException("Unexpected beta release format.");
            var paths = new HashSet<string>(StringComparer.Ordinal);
            foreach (ReleaseFile file in release.Files)
            {
                // Each entry needs a known, unrepeated name, a size from 1 up to that name's
                // ceiling, and a valid hash. A recipe is allowed only on the pack, with a size up
                // to 2 MiB and a valid hash.
                if (file?.Name == null || !RequiredFiles.TryGetValue(file.Name, out long limit) || !paths.Add(file.Name) || file.Bytes <= 0 || file.Bytes > limit || !IsHash(file.Hash) ||
                    file.Recipe != null && (file.Name != PackFile || file.Recipe.Bytes <= 0 || file.Recipe.Bytes > AssetPackPatch.MaximumRecipeBytes || !IsHash(file.Recipe.Hash)))
                    throw new InvalidDataException("Invalid file in the signed beta release.");
            }
            if (release.Launcher != null)
            {
                if (!Version.TryParse(release.Launcher.Version, out Version launcherVersion) || launcherVersion.Revision < 0 || launcherVersion.ToString() != release.Launcher.Version ||
                    release.Launcher.Bytes <= 0 || release.Launcher.Bytes > MaximumLauncherBytes || !IsHash(release.Launcher.Hash))
                    throw new InvalidDataException("Invalid signed launcher descriptor.");
            }
            return release;
        }

        internal static bool IsHash(string hash) { return hash != null && Sha256.IsMatch(hash); }

        private static T Deserialize<T>(byte[] bytes) where T : class
        {
            // The item limit makes a larger object graph throw SerializationException. The as cast
            // yields null for an unexpected root type.
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 96 });
            using (var stream = new MemoryStream(bytes, false))
                return serializer.ReadObject(stream) as T;
        }

        /// <summary>
        /// A missing file counts as not matching.
        /// </summary>
        private static bool VerifyFile(string path, Blob file)
        {
            RejectReparsePoint(path);
            if (!File.Exists(path)) return false;
            using (FileStream source = File.OpenRead(path))
                return VerifyFile(source, file);
        }

        internal static bool VerifyFile(Stream source, Blob file)
        {
            using (var sha = SHA256.Create())
            {
                // Length is compared first, so a wrong-size file is rejected without being hashed.
                if (source.Length != file.Bytes)
                    return false;
                // BitConverter gives uppercase pairs separated by dashes. The dashes are removed,
                // and the case-insensitive comparison matches the manifest's lowercase hex.
                string value = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "");
                return string.Equals(value, file.Hash, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The combined path is normalized and must start with the directory plus a separator. This
        /// rejects ".." and absolute names, and the directory itself. Example: root C:\A with
        /// "..\B\x" resolves to C:\B\x and throws.
        /// </summary>
        internal static string Inside(string directory, string relative)
        {
            string fullPath = Path.GetFullPath(Path.Combine(directory, relative));
            if (!fullPath.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unexpected beta install path.");
            RejectReparsePoint(fullPath);
            return fullPath;
        }

        internal static void EnsureDirectory(string directory)
        {
            RejectReparsePoint(directory);
            Directory.CreateDirectory(directory);
            // The second check covers a link that appears at this path between the first check and
            // creation.
            RejectReparsePoint(directory);
        }

        private static void RejectReparsePoint(string path)
        {
            // Walks from the path up to the volume root. Components that do not exist yet are
            // skipped, so the check works for paths not yet created.
            for (string current = path; current != null; current = Path.GetDirectoryName(current))
            {
                try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked paths cannot be used for the beta installation."); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }

        private static string TemporaryPath(string path)
        {
            // The temporary file sits beside its target, so File.Replace and File.Move stay within
            // one folder. The GUID keeps concurrent temporary names apart.
            return path + "." + Guid.NewGuid().ToString("N") + ".part";
        }

        internal static void InstallFile(string path, Action<string> write)
        {
            string temporary = TemporaryPath(path);
            try
            {
                // write must create the file at the temporary path. If it throws, the finally
                // block removes any partial file and the target is untouched.
                write(temporary);
                ReplaceFile(temporary, path);
            }
            finally { File.Delete(temporary); }
        }

        private static void ReplaceFile(string temporary, string target)
        {
            RejectReparsePoint(target);
            // File.Replace swaps an existing target; otherwise the temporary file is moved into
            // place.
            if (File.Exists(target)) File.Replace(temporary, target, null);
            else File.Move(temporary, target);
        }

        /// <summary>
        /// payload holds the release JSON as a string, so the signature covers its exact text;
        /// signature is base64.
        /// </summary>
        [DataContract]
        private sealed class Envelope
        {
            [DataMember(Name = "payload", IsRequired = true)] public string Payload { get; set; }
            [DataMember(Name = "signature", IsRequired = true)] public string Signature { get; set; }
        }

        [DataContract]
        internal sealed class Release
        {
            [DataMember(Name = "schema", IsRequired = true)] public int Schema { get; set; }
            [DataMember(Name = "channel", IsRequired = true)] public string Channel { get; set; }
            [DataMember(Name = "release", IsRequired = true)] public long Number { get; set; }
            [DataMember(Name = "files", IsRequired = true)] public ReleaseFile[] Files { get; set; }
            /// <summary>
            /// Optional; VerifyManifest validates it only when present.
            /// </summary>
            [DataMember(Name = "launcher", EmitDefaultValue = false)] public LauncherBlob Launcher { get; set; }
        }

        [DataContract]
        internal sealed class ReleaseFile : Blob
        {
            [DataMember(Name = "name", IsRequired = true)] public string Name { get; set; }
            /// <summary>
            /// Optional patch recipe; its hash locates the recipe data under "files/".
            /// </summary>
            [DataMember(Name = "recipe", EmitDefaultValue = false)] public Blob Recipe { get; set; }
        }

        [DataContract]
        internal class Blob
        {
            [DataMember(Name = "bytes", IsRequired = true)] public long Bytes { get; set; }
            [DataMember(Name = "sha256", IsRequired = true)] public string Hash { get; set; }
        }

        [DataContract]
        internal sealed class LauncherBlob : Blob
        {
            [DataMember(Name = "version", IsRequired = true)] public string Version { get; set; }
        }
    }
}
