/*
 * Produces a data object of type T, where T is covariant (out).
 */
namespace Sydenor.Backend.Storage
{
    public interface IDataSerializable<out T>
    {
        T ToData();
    }
}
