/*
 * Streams an HTTP response body into a caller's stream while reporting progress as a fraction of
 * the declared length. DownloadAsync reads the headers first, then either copies the body plainly
 * or hands it to the progress-aware CopyToAsync. That method reports a running byte count, which
 * DownloadAsync turns into a fraction from 0 to 1.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace QuaviNo.Download
{
    public static class HttpClientExtensions
    {
        public static async Task DownloadAsync(this HttpClient client, string requestUri, Stream destination, IProgress<float> progress = null, CancellationToken cancellationToken = default)
        {
            // Get the http headers first to examine the content length
            using var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // ResponseHeadersRead lets GetAsync return once the headers arrive, so Content-Length
            // is known before the body is read.
            var contentLength = response.Content.Headers.ContentLength;

            using var download = await response.Content.ReadAsStreamAsync(cancellationToken);

            // Ignore progress reporting when no progress reporter was 
            // passed or when the content length is unknown
            if (progress == null || !contentLength.HasValue)
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'CopyToAsync' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                // This two-argument call binds to the built-in Stream.CopyToAsync, so no progress
                // is reported in this case.
                await download.CopyToAsync(destination, cancellationToken);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'CopyToAsync' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                return;
            }
            // Convert absolute progress (bytes downloaded) into relative progress (0% - 100%)
            var progressWrapper = new Progress<long>(totalBytes => progress.Report((float)totalBytes / contentLength.Value));
            // Use extension method to report progress while downloading
            await download.CopyToAsync(destination, 81920, progressWrapper, cancellationToken);
            // Ensures that a final value of 1 is reported after the copy ends.
            progress.Report(1);
        }
    }

    public static class StreamExtensions
    {
        /// <summary>
        /// Reads chunks of buffer size until a read returns 0, reporting the cumulative byte count
        /// after each write. A bufferSize of 0 makes the first read return 0, so nothing is copied.
        /// </summary>
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, CancellationToken cancellationToken = default)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (!source.CanRead)
                throw new ArgumentException("Has to be readable", nameof(source));
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));
            if (!destination.CanWrite)
                throw new ArgumentException("Has to be writable", nameof(destination));
            if (bufferSize < 0)
                throw new ArgumentOutOfRangeException(nameof(bufferSize));

            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                progress?.Report(totalBytesRead);
            }
        }
    }
}
