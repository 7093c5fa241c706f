using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TorviRio.Launcher
{
    public class AssetPackPatchTests
    {
        /// <summary>
        /// The 5000-byte pack splits into five pieces at offsets 0, 1000, 2000, 3000 and 4000.
        /// </summary>
        private const int PieceBytes = 1000;

        /// <summary>
        /// Serves a pack of five pieces and a recipe for the first pieceCount of them, with an
        /// installed pack whose first piece matches and a previous pack that holds the fourth piece
        /// at base offset 2000. Pieces 2, 3 and 5 are left for the network.
        /// </summary>
        private sealed class Patch
        {
            internal Patch(Sandbox sandbox, int pieceCount)
            {
                this.sandbox = sandbox;
                // Seeds 1 and 2 make the pack and the previous pack differ except where bytes are
                // copied below; installed starts as zeros of the pack's length.
                byte[] pack = Sandbox.Bytes(5 * PieceBytes, 1), installed = new byte[pack.Length], previous = Sandbox.Bytes(5000, 2);
                Array.Copy(pack, installed, PieceBytes);
                // Pack bytes 3000 to 3999, the fourth piece, go to previous bytes 2000 to 2999,
                // where baseOffset 2000 points.
                Array.Copy(pack, 3 * PieceBytes, previous, 2000, PieceBytes);
                File.WriteAllBytes(Target, installed);
                File.WriteAllBytes(Previous, previous);
                PreviousHash = Sandbox.Hash(previous);
                BetaRelease.Blob served = sandbox.Serve(pack);
                Pack = new BetaRelease.ReleaseFile { Name = BetaRelease.PackFile, Bytes = served.Bytes, Hash = served.Hash };
                var pieces = new StringBuilder();
                for (int index = 0; index < pieceCount; index++)
                    pieces.Append(index == 0 ? "" : ",").Append("{\"bytes\":" + PieceBytes + ",\"sha256\":\"" + Sandbox.Hash(pack, index * PieceBytes, PieceBytes) + "\"" + (index == 3 ? ",\"baseOffset\":2000}" : index == 1 ? ",\"baseOffset\":0}" : "}"));
                // The recipe ties itself to this pack and this previous pack by hash and length,
                // and is then served under its own hash.
                Recipe = sandbox.Serve(Encoding.UTF8.GetBytes("{\"version\": 1,\"packSha256\":\"" + Pack.Hash + "\",\"packBytes\":" + Pack.Bytes +
                    ",\"baseSha256\":\"" + PreviousHash + "\",\"baseBytes\":5000,\"pieces\":[" + pieces + "]}"));
            }

            private readonly Sandbox sandbox;
            internal string Target => sandbox.PathOf("installed.rotpak");
            internal string Previous => sandbox.PathOf("previous.rotpak");
            internal string PreviousHash { get; }
            internal BetaRelease.ReleaseFile Pack { get; }
            internal BetaRelease.Blob Recipe { get; }

            internal Task<AssetPackPatch> PlanAsync(string target, string previous)
            {
                return AssetPackPatch.PlanAsync(sandbox.Http, new Uri(UpdateServer.Origin, "files/" + Recipe.Hash), Recipe, Pack, target, previous, PreviousHash, CancellationToken.None);
            }

            internal Task<bool> WriteAsync(AssetPackPatch patch, string output)
            {
                // The pack is requested under its hash; the callback ignores its arguments and the
                // predicate always gives false.
                return patch.WriteAsync(sandbox.Http, new Uri(UpdateServer.Origin, "files/" + Pack.Hash), Pack.Bytes, sandbox.PathOf(output), delegate { }, () => false, CancellationToken.None);
            }
        }

        [Fact]
        public async Task PatchKeepsVerifiedLocalPiecesAndFetchesTheRestByRanges()
        {
            using (var sandbox = new Sandbox())
            {
                var source = new Patch(sandbox, 5);
                using (AssetPackPatch patch = await source.PlanAsync(source.Target, source.Previous))
                {
                    // Pieces 1 and 4 come from local files, leaving pieces 2, 3 and 5, 3 x 1000 =
                    // 3000 bytes, for range requests.
                    Assert.Equal(3 * PieceBytes, patch.DownloadBytes);
                    Assert.True(await source.WriteAsync(patch, "new.rotpak"));
                }
                Assert.Equal(source.Pack.Hash, Sandbox.Hash(File.ReadAllBytes(sandbox.PathOf("new.rotpak"))));
            }
        }

        [Fact]
        public async Task PlanRefusesABadRecipeAndGivesNullWithNoLocalPiece()
        {
            using (var sandbox = new Sandbox())
            {
                var source = new Patch(sandbox, 5);
                // With neither an installed nor a previous pack there is no local piece to reuse,
                // and the test expects null instead of a plan.
                Assert.Null(await source.PlanAsync(null, null));

                // Same length, same meaning, other bytes than the signed hash.
                string served = sandbox.Served(source.Recipe.Hash);
                // Moving the space keeps the JSON's length and meaning but changes its bytes, so
                // its SHA-256 no longer equals Recipe.Hash.
                File.WriteAllText(served, File.ReadAllText(served).Replace("\"version\": 1", "\"version\" :1"));
                await Assert.ThrowsAsync<InvalidDataException>(() => source.PlanAsync(source.Target, source.Previous));

                var partial = new Patch(sandbox, 4);
                // Four 1000-byte pieces cover only 4000 of the pack's 5000 bytes.
                await Assert.ThrowsAsync<InvalidDataException>(() => partial.PlanAsync(partial.Target, partial.Previous));
            }
        }

        [Fact]
        public async Task WriteStopsOnAWholeBodyAndRefusesAnotherRange()
        {
            using (var sandbox = new Sandbox())
            {
                var source = new Patch(sandbox, 5);
                // Without range support every request gets all 5000 bytes as 200, and the test
                // expects false rather than an exception.
                sandbox.Server.ServesRanges = false;
                using (AssetPackPatch patch = await source.PlanAsync(source.Target, source.Previous))
                    Assert.False(await source.WriteAsync(patch, "whole.rotpak"));

                // The server's copy is one byte longer, so its ranges give another total length.
                sandbox.Server.ServesRanges = true;
                // The server still finds the file by its old name, so its 206 replies report a
                // total of 5001 against the signed 5000.
                using (var served = new FileStream(sandbox.Served(source.Pack.Hash), FileMode.Append))
                    served.WriteByte(0);
                using (AssetPackPatch patch = await source.PlanAsync(source.Target, source.Previous))
                    await Assert.ThrowsAsync<InvalidDataException>(() => source.WriteAsync(patch, "ranged.rotpak"));
            }
        }
    }
}
