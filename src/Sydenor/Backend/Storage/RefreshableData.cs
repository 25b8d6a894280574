/*
 * Stored record that adds the time its data was last refreshed to the Id inherited from BaseData.
 */
using System;

namespace Sydenor.Backend.Storage
{
    public class RefreshableData : BaseData
    {
        public DateTime LastRefreshed;
    }
}
