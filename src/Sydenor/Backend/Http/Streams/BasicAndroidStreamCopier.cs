/*
 * Copies a stream through one reusable buffer, reading synchronously and writing asynchronously.
 * It reports copied bytes to updateAction in batches of at least updateInterval, plus a final
 * remainder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Http.Streams
{
    public class BasicAndroidStreamCopier : IStreamCopier
    {
        private readonly byte[] buffer;
        private readonly long updateInterval;

        public BasicAndroidStreamCopier(int bufferSize, long updateInterval = 1024 * 1024)
        {
            BufferSize = bufferSize;
            buffer = new byte[bufferSize];
            this.updateInterval = updateInterval;
        }

        public int BufferSize { get; }

        public async Task CopyAsync(Stream sourceStream, Stream targetStream, Action<int> updateAction, CancellationToken ct)
        {
            int downloadedDelta = 0;

            int bytesRead;
            // The read is synchronous and ignores ct; only the writes receive the token.
            while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                await targetStream.WriteAsync(buffer, 0, bytesRead, ct).ConfigureAwait(false);
                downloadedDelta += bytesRead;
                // With a 64 KiB buffer and a 1 MiB interval, updates come every 16 full reads. A
                // batch can exceed the interval when reads return uneven sizes.
                if (downloadedDelta >= updateInterval)
                {
                    updateAction(downloadedDelta);
                    downloadedDelta = 0;
                }
            }

            if (downloadedDelta > 0)
            {
                updateAction(downloadedDelta);
            }
        }
    }
}
