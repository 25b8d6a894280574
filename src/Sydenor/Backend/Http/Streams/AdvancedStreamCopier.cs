/*
 * Copies one stream to another with a reader task and a writer task that pass a fixed pool of
 * buffers between two concurrent queues. The reader fills free buffers from the source and queues
 * them as loaded. The writer writes loaded buffers to the target, returns them to the free queue
 * and reports progress in batches. The shared hasData and failed flags tell each loop when the
 * source has ended or the other side has failed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Http.Streams
{
    /// <summary>
    /// Fixed-size byte array plus LoadSize, the count of valid bytes from the last read. The writer
    /// resets it to 0 before returning the buffer to the pool.
    /// </summary>
    public class TransferBuffer
    {
        public byte[] Data { get; }

        public int LoadSize { get; set; }

        public TransferBuffer(int bufferSize)
        {
            Data = new byte[bufferSize];
            LoadSize = 0;
        }
    }

    public class AdvancedStreamCopier : IStreamCopier
    {
        private static readonly NLog.ILogger Log = global::SydenorLib.Logging.SydenorLogger.GetLogger();

        private readonly int minUpdateDelta;
        private readonly int bufferCount;

        protected readonly ConcurrentQueue<TransferBuffer> freeBuffers;
        protected readonly ConcurrentQueue<TransferBuffer> loadedBuffers;

        protected bool hasData;
        protected bool failed;

        public AdvancedStreamCopier(int bufferSize, int bufferCount = 16, int minUpdateDelta = 1024 * 1024)
        {
            this.minUpdateDelta = minUpdateDelta;
            this.bufferCount = bufferCount;
            BufferSize = bufferSize;
            freeBuffers = new ConcurrentQueue<TransferBuffer>();
            for (var i = 0; i < bufferCount; i++)
            {
                freeBuffers.Enqueue(new TransferBuffer(bufferSize)); // LoadedSize 0 for first
            }

            loadedBuffers = new ConcurrentQueue<TransferBuffer>();

            hasData = true;
            failed = false;
        }

        public int BufferSize { get; }

        public async Task CopyAsync(Stream sourceStream, Stream targetStream, Action<int> updateAction,
            CancellationToken ct)
        {
            hasData = true;
            failed = false;
            // Runs only when an earlier call on this instance ended with buffers still loaded or
            // missing. Loaded ones are dropped and replaced with new buffers.
            if (!loadedBuffers.IsEmpty || freeBuffers.Count < bufferCount)
            {
                loadedBuffers.Clear();
                // Make sure free buffers is full if we previously failed
                while (freeBuffers.Count < bufferCount)
                {
                    freeBuffers.Enqueue(new TransferBuffer(BufferSize));
                }
            }

            var loadedBytesTask = Task.Run(() => LoadStreamAsync(sourceStream, ct), ct);
            var writeTask = Task.Run(() => WriteStreamAsync(targetStream, updateAction, ct), ct);

            try
            {
                // If the reader throws, the catch awaits the write task, which sees failed and
                // leaves its loop, before the exception is rethrown.
                await loadedBytesTask.ConfigureAwait(false);
                await writeTask.ConfigureAwait(false);
            }
            catch
            {
                await writeTask.ConfigureAwait(false);
                throw;
            }
        }

        protected virtual async Task LoadStreamAsync(Stream sourceStream, CancellationToken ct)
        {
            try
            {
                while (hasData && !failed)
                {
                    // When no free buffer is available, the loop spins until the writer returns
                    // one.
                    if (freeBuffers.TryDequeue(out var buffer))
                    {
                        buffer.LoadSize = await sourceStream.ReadAsync(buffer.Data, 0, buffer.Data.Length, ct);
                        // A zero-byte read marks the end of the stream. The empty buffer goes back
                        // to the free queue and hasData becomes false, so the writer stops once
                        // the loaded queue drains.
                        if (buffer.LoadSize > 0)
                        {
                            loadedBuffers.Enqueue(buffer);
                        }
                        else
                        {
                            freeBuffers.Enqueue(buffer);
                            hasData = false;
                        }

                        ct.ThrowIfCancellationRequested();
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Advanced stream coping (read part) failed, cause: {Message}", ex.Message);
                // Setting failed stops the writer's loop too.
                failed = true;
                throw;
            }
        }

        private async Task WriteStreamAsync(Stream targetStream, Action<int> updateAction, CancellationToken ct)
        {
            int delta = 0;
            try
            {
                // Keeps going after the reader finishes until every loaded buffer is written,
                // unless either side has failed.
                while ((hasData || !loadedBuffers.IsEmpty) && !failed)
                {
                    if (loadedBuffers.TryDequeue(out var buffer))
                    {
                        await targetStream.WriteAsync(buffer.Data, 0, buffer.LoadSize, ct);
                        delta += buffer.LoadSize;
                        buffer.LoadSize = 0;
                        freeBuffers.Enqueue(buffer);
                        // With 64 KiB buffers and a 1 MiB threshold, updateAction gets 1048576
                        // after every 16 writes. Cancellation is checked only at these points.
                        if (delta >= minUpdateDelta)
                        {
                            ct.ThrowIfCancellationRequested();
                            updateAction(delta);
                            delta = 0;
                        }

                        continue;
                    }
                }

                // Reports the remainder below the threshold, e.g. 300 KiB left at the end.
                if (delta > 0)
                {
                    updateAction(delta);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Advanced stream coping (write part) failed, cause: {Message}", ex.Message);
                failed = true;
                throw;
            }
        }
    }
}
