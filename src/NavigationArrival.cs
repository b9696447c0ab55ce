using System;
using UnityEngine;

namespace MapTracker
{
    internal static class NavigationArrival
    {
        internal const int Distance = 5;

        /// <summary>Arrival is within Distance horizontally and, unless the target is a point, within
        /// 10 m vertically. Never counts while in an interior or teleporting.</summary>
        internal static bool Reached(Vector3 origin, Vector3 destination, bool interior, bool teleporting, bool point)
        {
            // Interiors and teleports never count, whatever the distance.
            if (interior || teleporting) return false;
            float dx = origin.x - destination.x, dz = origin.z - destination.z;
            // Compares squared horizontal distance, so no square root is needed. An offset of 3
            // and 4 gives 25 ≤ 25 and counts. Point targets skip the 10 m height check.
            return dx * dx + dz * dz <= Distance * Distance &&
                (point || Math.Abs(origin.y - destination.y) <= 10f);
        }
    }

    internal static class NavigationHeading
    {
        /// <summary>Signed angle from the active camera to a world point around the vertical axis.
        /// Degenerate vectors become neutral; a zero camera horizontal falls back to the player body.</summary>
        internal static float Relative(float x, float z, float cameraX, float cameraZ, float playerX, float playerZ)
        {
            // A target straight above or below gives heading 0.
            if (x * x + z * z < 1e-6f) return 0;
            if (cameraX * cameraX + cameraZ * cameraZ < 1e-6f) { cameraX = playerX; cameraZ = playerZ; }
            if (cameraX * cameraX + cameraZ * cameraZ < 1e-6f) { cameraX = 0; cameraZ = 1; }
            // Atan2(x, z) measures clockwise from +Z. A camera facing +Z with the target at +X
            // gives 90; the result is wrapped into [-180, 180].
            double angle = (Math.Atan2(x, z) - Math.Atan2(cameraX, cameraZ)) * 180d / Math.PI;
            if (angle > 180) angle -= 360; if (angle < -180) angle += 360;
            return (float)angle;
        }
    }
}
