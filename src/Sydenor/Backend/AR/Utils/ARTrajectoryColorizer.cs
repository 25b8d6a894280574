/*
 * Maps a climb percentage to a color by blending between five fixed Color32 stops, one stop per 3
 * percent of climb.
 */
using System;
using UnityEngine;

namespace Sydenor.Backend.AR.Utils
{
    /// <summary>
    /// Compute color based on HCC climb percentage
    /// </summary>
    public static class ARTrajectoryColorizer
    {
        static readonly Color32[] ClimbColors =
        {
            new Color32(113, 230, 101, 255),
            new Color32(252, 205, 000, 255),
            new Color32(244, 120, 030, 255),
            new Color32(236, 034, 059, 255),
            new Color32(113, 012, 030, 255),
        };

        public static Color GetColor(float climbPercent)
        {
            // Example: 4.5 gives idxF 1.5, which blends stops 1 and 2 half-way. A value of 12 or
            // more clamps to 4 and returns the last stop, and 0 or below returns the first.
            float idxF = Mathf.Clamp(climbPercent / 3f, 0, ClimbColors.Length - 1);

            int idxFrom = Mathf.FloorToInt(idxF);
            idxFrom = Math.Clamp(idxFrom, 0, ClimbColors.Length - 1);
            
            int idxTo = Mathf.CeilToInt(idxF);
            idxTo = Math.Clamp(idxTo, 0, ClimbColors.Length - 1);

            if(idxFrom != idxTo)
                return Color.Lerp(ClimbColors[idxFrom], ClimbColors[idxTo], idxF - idxFrom);
            else
                return ClimbColors[idxFrom];
        }
    }
}
