/*
 * Contract for objects that carry a settable integer identifier.
 */
namespace Sydenor.Backend.Common.Interfaces
{
    public interface IWithId
    {
        int Id { get; set; }
    }
}
