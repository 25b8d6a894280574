/*
 * Collects the hits along a ray by repeating Physics.RaycastAll from just beyond the farthest hit
 * of each pass. Each hit is recorded with its distance measured from the first origin, and the
 * list is returned with the farthest hit first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Utils
{
    public static class PhysicsUtils
    {
        public static (RaycastHit, float)[] RaycastAllHitsWithinCollider(
            Ray ray,
            float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<(RaycastHit, float)> hits = new List<(RaycastHit, float)>();
            float remainingDistance = maxDistance;
            float currentDistance = 0f;

            while (remainingDistance > 0)
            {
                RaycastHit[] hitsInSingleRaycast =
                    Physics.RaycastAll(ray, remainingDistance, layerMask, queryTriggerInteraction);

                if (hitsInSingleRaycast.Length == 0)
                {
                    break;
                }

                // Ensure the hits are sorted in order of distance along the ray
                Array.Sort(hitsInSingleRaycast, (RaycastHit hit1, RaycastHit hit2) =>
                {
                    return hit1.distance.CompareTo(hit2.distance);
                });

                float startDistance = currentDistance;
                float startRemainingDistance = remainingDistance;

                // Add all hits along the ray to the list
                foreach (var hit in hitsInSingleRaycast)
                {
                    currentDistance = startDistance + hit.distance;
                    hits.Add((hit, currentDistance));
                    remainingDistance = startRemainingDistance - hit.distance;
                    ray.origin = hit.point + ray.direction * 0.01f; // Continue the ray from just after the last hit point
                }
            }

            // Sorted by accumulated distance in descending order, so index 0 is the farthest hit.
            return hits.OrderByDescending(t => t.Item2)
                .ToArray();
        }
    }
}
