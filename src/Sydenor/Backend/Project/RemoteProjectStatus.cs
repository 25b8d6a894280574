/*
 * Processing and publishing states of a remote project, with explicit values from 0 to 5.
 */
namespace Sydenor.Backend.Project
{
    public enum RemoteProjectStatus
    {
        Processing = 0,
        ProcessingFailed = 1,
        ReadyToPublish = 2,
        Publishing = 3,
        PublishingFailed = 4,
        Published = 5
    }
}
