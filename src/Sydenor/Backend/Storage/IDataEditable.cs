/*
 * Edits data of type T through a callback; the callback given to SaveIf returns a bool.
 */
using System;

namespace Sydenor.Backend.Storage
{
    public interface IDataEditable<T>
    {
        void Save(Action<T> dataActions);

        void SaveIf(Func<T, bool> dataActionsFunc);
    }
}
