/*
 * A temporary folder for one test: server/ holds what the stand-in update server answers with, and
 * every other path is the test's own. UnsignedManifest builds a well-formed release manifest whose
 * signature is not the publisher's, and serves every file it lists, the built launcher among them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace TorviRio.Launcher
{
    internal sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Written as the release field of UnsignedManifest; tests look for a folder of this name
        /// under Root.
        /// </summary>
        internal const long ReleaseNumber = 2026121501;

        internal Sandbox()
        {
            Folder = Path.Combine(Path.GetTempPath(), "torvirio-" + Guid.NewGuid().ToString("N"));
            // CreateDirectory makes missing parents too, so this one call creates Folder, server
            // and server/files; Root is not created here.
            Directory.CreateDirectory(Path.Combine(ServerFolder, "files"));
            Server = new UpdateServer(ServerFolder);
            // Every request goes to the UpdateServer handler in process, never to the network.
            Http = new HttpClient(Server);
        }

        internal string Folder { get; }
        internal UpdateServer Server { get; }
        internal HttpClient Http { get; }
        internal string Root => Path.Combine(Folder, "root");
        internal string ServerFolder => Path.Combine(Folder, "server");

        internal BetaRelease Release() { return new BetaRelease(Root, Http); }
        internal string PathOf(string name) { return Path.Combine(Folder, name); }
        internal string Served(string hash) { return Path.Combine(ServerFolder, "files", hash); }

        internal BetaRelease.Blob Serve(byte[] body)
        {
            var blob = new BetaRelease.Blob { Bytes = body.Length, Hash = Hash(body) };
            // Equal bodies share a hash, so serving one twice rewrites the same file.
            File.WriteAllBytes(Served(blob.Hash), body);
            return blob;
        }

        internal string UnsignedManifest()
        {
            string[] names = { BetaRelease.GameFile, BetaRelease.PackFile, "vcruntime140.dll", "vcruntime140_1.dll", "licenses/ThirdPartyNotices.txt" };
            string files = string.Join(",", names.Select(name => Describe(Serve(Encoding.UTF8.GetBytes("body of " + name)), "\"name\":\"" + name + "\"")));
            // The launcher entry serves the bytes of the assembly holding LauncherVersion.
            // Replacing each quote with \" is enough to embed the payload as a JSON string, since
            // its hashes, names and numbers hold no backslash.
            string payload = "{\"schema\":1,\"channel\":\"torvirio-closed-beta\",\"release\":" + ReleaseNumber + ",\"files\":[" + files + "],\"launcher\":" +
                Describe(Serve(File.ReadAllBytes(typeof(LauncherVersion).Assembly.Location)), "\"version\":\"" + LauncherVersion.Number + "\"") + "}";
            // 384 bytes is the length of a real signature; these bytes are not one.
            return "{\"payload\":\"" + payload.Replace("\"", "\\\"") + "\",\"signature\":\"" + Convert.ToBase64String(Bytes(384, 4)) + "\"}";
        }

        private static string Describe(BetaRelease.Blob blob, string field)
        {
            return "{" + field + ",\"bytes\":" + blob.Bytes + ",\"sha256\":\"" + blob.Hash + "\"}";
        }

        /// <summary>
        /// A fixed seed gives the same bytes for the same count, so seeds 1 and 2 give two distinct
        /// contents of one size.
        /// </summary>
        internal static byte[] Bytes(int count, int seed)
        {
            var bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        internal static string Hash(byte[] bytes, int offset = 0, int count = -1)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes, offset, count < 0 ? bytes.Length : count)).Replace("-", "").ToLowerInvariant();
        }

        public void Dispose()
        {
            Http.Dispose();
            // Disposing the client also disposes its handler; the recursive delete removes server
            // files and test outputs together.
            Directory.Delete(Folder, true);
        }
    }
}
