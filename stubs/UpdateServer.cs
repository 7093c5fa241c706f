/*
 * Stands in for the beta update server at https://torvirio.example/updater/beta/, which can't be
 * reached here. It answers each GET from a folder of files, by the request's path under that
 * origin: release.json directly in the folder, and file bodies under files/<sha256>. A request
 * with one byte range gets that range as 206 with its Content-Range, any other GET gets the whole
 * file as 200, and a missing file gets 404. It serves only what the caller put in the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TorviRio.Launcher
{
    internal sealed class UpdateServer : HttpMessageHandler
    {
        internal static readonly Uri Origin = new Uri("https://torvirio.example/updater/beta/");
        private readonly string folder;

        internal UpdateServer(string folder)
        {
            this.folder = Path.GetFullPath(folder);
        }

        /// <summary>
        /// False makes the server ignore Range headers and send the whole file, as a server without
        /// range support does.
        /// </summary>
        internal bool ServesRanges { get; set; } = true;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (request.Method != HttpMethod.Get || !Origin.IsBaseOf(request.RequestUri))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
            string relative = Uri.UnescapeDataString(Origin.MakeRelativeUri(request.RequestUri).OriginalString);
            string path = Path.GetFullPath(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });

            byte[] body = File.ReadAllBytes(path);
            RangeHeaderValue range = ServesRanges ? request.Headers.Range : null;
            if (range == null || range.Unit != "bytes" || range.Ranges.Count != 1)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request, Content = new ByteArrayContent(body) });

            // "from-to", "from-" and the suffix form "-count" are read as HTTP defines them, with
            // the end cut to the file's last byte.
            RangeItemHeaderValue item = range.Ranges.Single();
            long from = item.From ?? Math.Max(0, body.Length - item.To.Value);
            long to = item.From.HasValue && item.To.HasValue ? Math.Min(item.To.Value, body.Length - 1) : body.Length - 1;
            if (from > to)
            {
                var refused = new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable) { RequestMessage = request, Content = new ByteArrayContent(new byte[0]) };
                refused.Content.Headers.ContentRange = new ContentRangeHeaderValue(body.Length);
                return Task.FromResult(refused);
            }
            var partial = new HttpResponseMessage(HttpStatusCode.PartialContent) { RequestMessage = request, Content = new ByteArrayContent(body, (int)from, (int)(to - from + 1)) };
            partial.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, body.Length);
            return Task.FromResult(partial);
        }
    }
}
