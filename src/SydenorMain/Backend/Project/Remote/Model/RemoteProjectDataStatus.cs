namespace Sydenor.Backend.Project.Remote.Model
{
    public enum RemoteProjectDataStatus
    {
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
