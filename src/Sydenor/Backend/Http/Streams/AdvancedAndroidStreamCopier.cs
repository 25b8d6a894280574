/*
 * Fills the base copier's buffer pool with blocking Read calls on the calling thread instead of
 * awaited reads. A free buffer is taken, filled, and moved to the loaded queue. A zero-byte read
 * ends the loading. When no free buffer is available the loop keeps spinning until one is returned
 * or the shared failed flag is set.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Http.Streams
{
    /// <summary><see cref="AdvancedStreamCopier"/> that reads the source synchronously, as <see cref="BasicAndroidStreamCopier"/> does.</summary>
    public class AdvancedAndroidStreamCopier : AdvancedStreamCopier
    {
        public AdvancedAndroidStreamCopier(int bufferSize, int bufferCount = 16, int minUpdateDelta = 1024 * 1024)
            : base(bufferSize, bufferCount, minUpdateDelta)
        {
        }

        protected override Task LoadStreamAsync(Stream sourceStream, CancellationToken ct)
        {
            try
            {
                while (hasData && !failed)
                {
                    if (freeBuffers.TryDequeue(out var buffer))
                    {
                        buffer.LoadSize = sourceStream.Read(buffer.Data, 0, buffer.Data.Length);
                        if (buffer.LoadSize > 0)
                        {
                            loadedBuffers.Enqueue(buffer);
                        }
                        else
                        {
                            // A zero read means end of stream: the unused buffer goes back to the
                            // free pool and clearing hasData ends the loop.
                            freeBuffers.Enqueue(buffer);
                            hasData = false;
                        }

                        // Cancellation is checked only after a read, so it is noticed once a
                        // buffer has been filled.
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }
            catch (Exception)
            {
                // The failed flag, which the loop condition shares with the base class, is set
                // before rethrowing.
                failed = true;
                throw;
            }

            // All reading has already happened synchronously, so the returned task is complete.
            return Task.CompletedTask;
        }
    }
}
