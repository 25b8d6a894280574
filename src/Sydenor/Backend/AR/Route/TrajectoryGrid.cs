using System.Collections.Generic;
using UnityEngine;

namespace Sydenor.Backend.AR.Route
{
    /// <summary>
    /// Trajectory points bucketed in a horizontal (XZ) grid, to find the frames near a point quickly.
    /// </summary>
    public class TrajectoryGrid
    {
        /// <summary>
        /// Any trajectory point within 20 m horizontally lies in the same or an adjacent cell, so
        /// the 3x3 search always finds it; farther points may be missed.
        /// </summary>
        private const float CellSize = 20f;

        private readonly Vector3[] positions;
        private readonly Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();

        public TrajectoryGrid(Vector3[] positions)
        {
            this.positions = positions;
            // The index in positions is the frame number.
            for (var i = 0; i < positions.Length; i++)
            {
                var key = Cell(positions[i]);
                if (!cells.TryGetValue(key, out var list))
                {
                    cells[key] = list = new List<int>();
                }

                list.Add(i);
            }
        }

        /// <summary>
        /// The frame whose trajectory point is horizontally closest to the point, searched in the point's cell and its neighbours; -1 when none is near.
        /// </summary>
        public int FindNearestFrame(Vector3 point)
        {
            var (cx, cz) = Cell(point);
            var best = -1;
            var bestDistance = float.MaxValue;
            for (var x = cx - 1; x <= cx + 1; x++)
            {
                for (var z = cz - 1; z <= cz + 1; z++)
                {
                    if (!cells.TryGetValue((x, z), out var list))
                    {
                        continue;
                    }

                    foreach (var i in list)
                    {
                        var dx = positions[i].x - point.x;
                        var dz = positions[i].z - point.z;
                        // Height is ignored and the distance stays squared, which is enough for
                        // comparing.
                        var d = dx * dx + dz * dz;
                        if (d < bestDistance)
                        {
                            bestDistance = d;
                            best = i;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// FloorToInt keeps cells even around zero, e.g. x = -5 goes to cell -1 and x = 5 to cell
        /// 0.
        /// </summary>
        private static (int, int) Cell(Vector3 p) => (Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.z / CellSize));
    }
}
