/*
 * Builds a new asset pack from verified pieces, taking each piece from the installed pack or the
 * previous pack when its bytes hash correctly and downloading the rest by HTTP byte ranges.
 * PlanAsync must run first: it downloads and hash-checks the recipe, assigns each piece a local
 * source or marks it remote, and hands the open local files to the instance it returns. WriteAsync
 * then walks the pieces in pack order, copying or downloading each and verifying every piece's
 * SHA-256 before appending it. Dispose closes the local files that PlanAsync opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TorviRio.Launcher
{
    sealed class AssetPackPatch : IDisposable
    {
        internal const int MaximumRecipeBytes = 2 << 20;
        /// <summary>
        /// Pieces are at most 256 KiB and a request covers at most 4 MiB, so a full recipe of 8192
        /// pieces describes at most 2 GiB.
        /// </summary>
        const int MaximumPieceBytes = 256 << 10; const int MaximumRangeBytes = 4 << 20; const int MaximumPieces = 8192;
        readonly FileStream target, previous; readonly Piece[] pieces;
        /// <summary>
        /// Private so that instances only come from PlanAsync, which owns and validates the streams
        /// and pieces.
        /// </summary>
        AssetPackPatch(FileStream target, FileStream previous, Piece[] pieces, long downloadBytes) { this.target = target; this.previous = previous; this.pieces = pieces; DownloadBytes = downloadBytes; }
        internal long DownloadBytes { get; }

        internal static async Task<AssetPackPatch> PlanAsync(System.Net.Http.HttpClient http, Uri recipeUrl, BetaRelease.Blob recipeFile, BetaRelease.ReleaseFile pack, string target, string previous, string previousHash, CancellationToken token)
        {
            // Sized from the release metadata so the body must match that length exactly, with no
            // more and no less.
            byte[] bytes = new byte[(int)recipeFile.Bytes];
            using (var response = await http.GetAsync(recipeUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Disposing the response on cancellation aborts a read that would otherwise stay
                // blocked on the network.
                using (token.Register(response.Dispose)) using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    await ReadExactly(input, bytes, bytes.Length, token).ConfigureAwait(false); await RequireEnd(input, token).ConfigureAwait(false);
                }
            }
            using (var sha = SHA256.Create()) RequireHash(sha, bytes, bytes.Length, recipeFile.Hash);
            // The item budget grows with the piece limit so that a recipe at the full 8192 pieces
            // can still deserialize.
            var serializer = new DataContractJsonSerializer(typeof(Recipe), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = MaximumPieces * 6 + 8 });
            Recipe recipe;
            using (var stream = new MemoryStream(bytes, false)) recipe = serializer.ReadObject(stream) as Recipe;
            if (recipe == null || recipe.Version != 1 || recipe.PackHash != pack.Hash || recipe.PackBytes != pack.Bytes || !BetaRelease.IsHash(recipe.BaseHash) || recipe.BaseBytes <= 0 || recipe.BaseBytes > BetaRelease.MaximumPackBytes || recipe.Pieces == null || recipe.Pieces.Length == 0 || recipe.Pieces.Length > MaximumPieces) throw new InvalidDataException("Invalid signed asset patch recipe.");
            var planned = new List<Piece>(recipe.Pieces.Length); long offset = 0;
            // Pieces are laid end to end, so offsets come from running sums, e.g. sizes 100 and
            // 200 give offsets 0 and 100 and a final total of 300. Every piece must fit both
            // inside the pack and inside the base, counted from its base offset.
            foreach (var descriptor in recipe.Pieces) { if (descriptor == null || descriptor.Bytes <= 0 || descriptor.Bytes > MaximumPieceBytes || !BetaRelease.IsHash(descriptor.Hash) || descriptor.Bytes > pack.Bytes - offset || descriptor.BaseOffset < 0 || descriptor.BaseOffset > recipe.BaseBytes - descriptor.Bytes) throw new InvalidDataException("Invalid encrypted asset piece."); planned.Add(new Piece(offset, descriptor)); offset += descriptor.Bytes; }
            if (offset != pack.Bytes) throw new InvalidDataException("Asset recipe does not cover the expected pack.");
            FileStream openedTarget = null, openedPrevious = null;
            try
            {
                openedTarget = OpenLocal(target);
                // The previous pack is used only when its known hash equals the recipe's base
                // hash, and never when it is the same path as the target.
                openedPrevious = recipe.BaseHash == previousHash && previous != target ? OpenLocal(previous) : null;
                var scratch = new byte[MaximumPieceBytes]; long remote = 0;
                using (var sha = SHA256.Create()) foreach (var piece in planned)
                {
                    token.ThrowIfCancellationRequested();
                    // The installed pack is tried at the piece's own offset first. The previous
                    // pack is tried at its base offset, and only if the recipe gives one.
                    if (Matches(openedTarget, piece.Offset, piece, sha, scratch)) piece.Source = openedTarget;
                    else if (piece.BaseOffset.HasValue && Matches(openedPrevious, piece.BaseOffset.Value, piece, sha, scratch)) piece.Source = openedPrevious;
                    else remote += piece.Bytes;
                }
                // When no piece is found locally, no plan is returned and the finally block closes
                // both files.
                if (remote == pack.Bytes) { return null; }
                var plan = new AssetPackPatch(openedTarget, openedPrevious, planned.ToArray(), remote);
                // Clearing the locals hands the streams to the plan so that the finally block does
                // not dispose them.
                openedTarget = null; openedPrevious = null; return plan;
            }
            finally { if (openedTarget != null) openedTarget.Dispose(); if (openedPrevious != null) openedPrevious.Dispose(); }
        }

        internal async Task<bool> WriteAsync(System.Net.Http.HttpClient http, Uri packUrl, long packBytes, string output, Action<string, long> report, Func<bool> paused, CancellationToken token)
        {
            var buffer = new byte[MaximumPieceBytes]; long downloaded = 0;
            using (var sha = SHA256.Create()) using (var destination = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // The index advances inside the loop body, by one for a local piece or by a whole
                // downloaded run.
                for (int index = 0; index < pieces.Length; )
                {
                    token.ThrowIfCancellationRequested(); var piece = pieces[index];
                    if (piece.Source != null)
                    {
                        // A target source is read at the pack offset, and a previous-pack source
                        // at the base offset, matching where PlanAsync verified it.
                        piece.Source.Position = piece.Source == target ? piece.Offset : piece.BaseOffset.Value;
                        await ReadExactly(piece.Source, buffer, piece.Bytes, token).ConfigureAwait(false);
                        RequireHash(sha, buffer, piece.Bytes, piece.Hash);
                        await destination.WriteAsync(buffer, 0, piece.Bytes, token).ConfigureAwait(false); ++index; continue;
                    }
                    // Pausing is only honoured around network reads, so local copies continue
                    // while paused.
                    await WaitForResume(report, downloaded, paused, token).ConfigureAwait(false);
                    long end = piece.Offset + piece.Bytes; int next = index + 1;
                    while (next < pieces.Length && pieces[next].Source == null && end + pieces[next].Bytes - piece.Offset <= MaximumRangeBytes) end += pieces[next++].Bytes;
                    using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, packUrl))
                    {
                        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(piece.Offset, end - 1);
                        using (var response = await http.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                        {
                            // A 200 response carries the whole pack rather than the range, so
                            // writing stops and false is returned.
                            if (response.StatusCode == HttpStatusCode.OK) return false;
                            response.EnsureSuccessStatusCode(); var range = response.Content.Headers.ContentRange;
                            // The returned range must match the request exactly, and its total
                            // length must equal the pack size, before any byte is trusted.
                            if (response.StatusCode != HttpStatusCode.PartialContent || range == null || range.Unit != "bytes" || range.From != piece.Offset || range.To != end - 1 || range.Length != packBytes) throw new InvalidDataException("Unexpected partial asset response.");
                            using (token.Register(response.Dispose)) using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                            while (index < next)
                            {
                                await WaitForResume(report, downloaded, paused, token).ConfigureAwait(false);
                                var block = pieces[index]; await ReadExactly(input, buffer, block.Bytes, token).ConfigureAwait(false);
                                RequireHash(sha, buffer, block.Bytes, block.Hash);
                                // Only downloaded bytes are counted, so the progress figure runs
                                // toward DownloadBytes rather than the pack size.
                                await destination.WriteAsync(buffer, 0, block.Bytes, token).ConfigureAwait(false); report("downloading", downloaded += block.Bytes); ++index;
                            }
                            // Fails if the server sent more bytes than the pieces in the range
                            // account for.
                            await RequireEnd(input, token).ConfigureAwait(false);
                            }
                        }
                    }
                }
                // Reached only after every piece has been written and verified in order.
                return true;
            }
        }

        static async Task WaitForResume(Action<string, long> report, long downloaded, Func<bool> paused, CancellationToken token)
        {
            // Polls every 150 ms. A cancelled token ends the delay with an exception instead of
            // waiting for a resume.
            while (paused()) { report("paused", downloaded); await Task.Delay(150, token).ConfigureAwait(false); }
            report("downloading", downloaded);
        }
        static FileStream OpenLocal(string path) { return path != null && File.Exists(path) ? File.OpenRead(path) : null; }
        static bool Matches(FileStream input, long offset, Piece piece, SHA256 sha, byte[] scratch)
        {
            // Subtracting from the length, rather than adding to the offset, keeps the bounds
            // check from overflowing. A missing file simply does not match.
            if (input == null || offset > input.Length - piece.Bytes) return false;
            // A short read means the file ended early, so the piece is reported as not matching
            // instead of throwing.
            input.Position = offset; int filled = 0; while (filled < piece.Bytes) { int count = input.Read(scratch, filled, piece.Bytes - filled); if (count == 0) return false; filled += count; }
            return CheckHash(sha, scratch, filled, piece.Hash);
        }
        static async Task ReadExactly(Stream stream, byte[] bytes, int length, CancellationToken token)
        {
            // Loops because a stream may return fewer bytes than asked for. An early end of stream
            // throws.
            int filled = 0; while (filled < length) { int count = await stream.ReadAsync(bytes, filled, length - filled, token).ConfigureAwait(false); if (count == 0) throw new InvalidDataException("Truncated encrypted asset patch."); filled += count; }
        }
        /// <summary>
        /// Reads one probe byte. Any data at that point means the stream is longer than expected.
        /// </summary>
        static async Task RequireEnd(Stream stream, CancellationToken token) { if (await stream.ReadAsync(new byte[1], 0, 1, token).ConfigureAwait(false) != 0) throw new InvalidDataException("Unexpected extra encrypted asset data."); }
        /// <summary>
        /// BitConverter gives uppercase hex with dashes, so the dashes are stripped and the
        /// comparison ignores case.
        /// </summary>
        static bool CheckHash(SHA256 sha, byte[] bytes, int count, string expected) { return string.Equals(BitConverter.ToString(sha.ComputeHash(bytes, 0, count)).Replace("-", ""), expected, StringComparison.OrdinalIgnoreCase); }
        static void RequireHash(SHA256 sha, byte[] bytes, int count, string expected) { if (!CheckHash(sha, bytes, count, expected)) throw new InvalidDataException("Encrypted asset piece checksum mismatch."); }

        [DataContract] sealed class Recipe
        {
            [DataMember(Name = "version", IsRequired = true)] public int Version { get; set; }
            [DataMember(Name = "packSha256", IsRequired = true)] public string PackHash { get; set; }
            [DataMember(Name = "packBytes", IsRequired = true)] public long PackBytes { get; set; }
            [DataMember(Name = "baseSha256", IsRequired = true)] public string BaseHash { get; set; }
            [DataMember(Name = "baseBytes", IsRequired = true)] public long BaseBytes { get; set; }
            [DataMember(Name = "pieces", IsRequired = true)] public Descriptor[] Pieces { get; set; }
        }
        [DataContract] sealed class Descriptor
        {
            [DataMember(Name = "bytes", IsRequired = true)] public int Bytes { get; set; }
            [DataMember(Name = "sha256", IsRequired = true)] public string Hash { get; set; }
            /// <summary>
            /// When absent, the piece has no location in the base pack and can only come from the
            /// target or the network.
            /// </summary>
            [DataMember(Name = "baseOffset", EmitDefaultValue = false)] public long? BaseOffset { get; set; }
        }
        sealed class Piece
        {
            internal Piece(long offset, Descriptor descriptor) { Offset = offset; Bytes = descriptor.Bytes; Hash = descriptor.Hash; BaseOffset = descriptor.BaseOffset; }
            /// <summary>
            /// Source is set during planning, and a null Source means the piece must be downloaded.
            /// </summary>
            internal long Offset { get; } internal int Bytes { get; } internal string Hash { get; } internal long? BaseOffset { get; } internal FileStream Source { get; set; }
        }
        /// <summary>
        /// Closes the local files that PlanAsync transferred to this instance.
        /// </summary>
        public void Dispose() { if (target != null) target.Dispose(); if (previous != null) previous.Dispose(); }
    }
}
