/*
 * Copies a stream with asynchronous reads and writes through one reusable buffer, reporting the
 * number of copied bytes in batches.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Http.Streams
{
    public class BasicStreamCopier : IStreamCopier
    {
        private readonly byte[] buffer;
        private readonly long updateInterval;

        /// <summary>
        /// The defaults give a 4 KiB buffer and a 16 KiB progress step, so a copy made of full
        /// reads reports after every fourth read.
        /// </summary>
        public BasicStreamCopier(int bufferSize = 1024 * 4, long updateInterval = 1024 * 16)
        {
            BufferSize = bufferSize;
            buffer = new byte[bufferSize];
            this.updateInterval = updateInterval;
        }
        
        public async Task CopyAsync(Stream sourceStream, Stream targetStream, Action<int> updateAction, CancellationToken ct)
        {
            int downloadedDelta = 0;

            int bytesRead;
            while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
            {
                await targetStream.WriteAsync(buffer, 0, bytesRead, ct).ConfigureAwait(false);
                downloadedDelta += bytesRead;
                if (downloadedDelta >= updateInterval)
                {
                    updateAction(downloadedDelta);
                    downloadedDelta = 0;
                }
            }

            // Sends whatever is left below the interval. Copying 10000 bytes reads 4096, 4096 and
            // 1808, never reaches 16384, and reports 10000 once here.
            if (downloadedDelta > 0)
            {
                updateAction(downloadedDelta);
            }
        }

        public int BufferSize { get; }
    }
}
