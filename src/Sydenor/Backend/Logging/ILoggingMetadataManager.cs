/*
 * Tracks user, screen and activity context for logs, exposes the current tags as strings, and
 * raises a tag-change event.
 */
using System;

namespace Sydenor.Backend.Logging
{
    public interface ILoggingMetadataManager
    {
        event EventHandler BeforeTagsChanged;

        string[] GetCurrentTagsEnum();

        void RegisterUser(string fireBaseId);

        void UnregisterUser();

        void SetScreen(string screen);

        void FinishActivity();
    }
}
