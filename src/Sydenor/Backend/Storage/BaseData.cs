/*
 * Base record for stored data, carrying the integer Id that BaseDao.CheckId compares against.
 */
using Sydenor.Backend.Common.Interfaces;

namespace Sydenor.Backend.Storage
{
    public class BaseData : IWithId
    {
        public int Id { get; set; }
    }
}
