/*
 * States a remote project's data can be in, numbered from 0, with Unknown last at 9.
 */
namespace Sydenor.Backend.Project.Remote.Model
{
    public enum RemoteProjectDataStatus
    {
        Created,
        ReadyForUpload,
        DataUploading,
        ReadyForProcessing,
        Processing,
        Success,
        Failed,
        Published,
        Deleted,
        Unknown
    }
}
