using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Http.Streams
{
    /// <summary>Copies a (network) stream to a target, reporting the bytes written as they go.</summary>
    public interface IStreamCopier
    {
        int BufferSize { get; }

        /// <summary>
        /// In AdvancedStreamCopier, updateAction receives the bytes written since its previous
        /// call, not a running total.
        /// </summary>
        Task CopyAsync(Stream sourceStream, Stream targetStream, Action<int> updateAction, CancellationToken ct);
    }
}
