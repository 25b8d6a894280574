/*
 * One entry of a visibility menu, pairing an item type with its display name and a getter and
 * setter for its on/off state. Each read of the Setter property sends a screen-view analytics
 * event named after the item type, and the event is not awaited.
 */
using System;
using System.Collections.Generic;
using Sydenor.UI.Analytics;
using SydenorLib.Utils.Threading;

namespace Sydenor.UI.Screens.Common
{
    public class VisibilityMenuItem
    {
        private readonly IUiAnalyticsManager analyticsManager;
        public enum ItemType
        {
            /// <summary>
            /// Video takes the implicit value 0, and every later member has an explicit value that
            /// continues from it.
            /// </summary>
            Video,
            Mesh = 1,
            Models = 2,
            Sounds = 3,
            StartAndSplitMarkers = 4,
            LaneWidthMarkers = 5,
            LightMarkers = 6,
            VisibilityMarkers = 7,
            Trajectory = 8,
            VirtualRider = 9,
            VisibilityRiders = 10,
            MaskModels = 11,
            Reset = 12,
        }

        /// <summary>
        /// Name indexes this dictionary, so a type without an entry would throw
        /// KeyNotFoundException. Every current ItemType has one.
        /// </summary>
        readonly Dictionary<ItemType, string> names = new Dictionary<ItemType, string>() {
            { ItemType.Video, "Video" },
            { ItemType.Mesh, "3d World" },
            { ItemType.Models, "Models" },
            { ItemType.Sounds, "Sounds" },
            { ItemType.StartAndSplitMarkers, "Start and Split Markers" },
            { ItemType.LaneWidthMarkers, "Lane Width Markers" },
            { ItemType.LightMarkers, "Light Markers" },
            { ItemType.VisibilityMarkers, "Visibility Markers" },
            { ItemType.Trajectory, "Trajectory" },
            { ItemType.VirtualRider, "Virtual Rider" },
            { ItemType.VisibilityRiders, "Visibility Riders" },
            { ItemType.MaskModels, "Mask Models" },
            { ItemType.Reset, "Reset" },
        };

        public ItemType Type { get; }

        public string Name => names[Type];

        public Func<bool> Getter { get; }
        private Action<bool> setter;

        public Action<bool> Setter
        {
            get
            {
                // The event fires when the property is read, even if the caller never invokes the
                // returned action. It carries the type name, for example "MaskModels".
                analyticsManager.SendScreenViewEventAsync(Type.ToString()).AsyncCall();
                return setter;
            }
        }

        public VisibilityMenuItem(ItemType type, Func<bool> getter, Action<bool> setter, IUiAnalyticsManager analyticsManager)
        {
            Type = type;
            Getter = getter;
            this.setter = setter;
            this.analyticsManager = analyticsManager;
        }
    }
}
