/*
 * Abstract base for dialogs: a root element and an overridable focus hook.
 */
using UnityEngine.UIElements;

namespace Sydenor.UI.Dialogs
{
    public abstract class DialogBase
    {
        public abstract VisualElement Root { get; }

        public virtual void Focus() { }
    }
}
