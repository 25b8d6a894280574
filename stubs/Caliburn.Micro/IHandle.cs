// Replacement for Caliburn.Micro 3.x (not served by any registry here): only the members src calls,
// plus what a bootstrapper needs; written from its callers.
namespace Caliburn.Micro
{
    /// <summary>Marker for message handlers.</summary>
    public interface IHandle
    {
    }

    /// <summary>Handles messages of type <typeparamref name="TMessage"/> (and of every type assignable to it).</summary>
    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }
}
