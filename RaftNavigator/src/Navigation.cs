/*
 * Projects world X/Z positions onto a round map centred on an origin, and names compass
 * directions.
 */
using System;

namespace RaftNavigator {
    public static class Navigation {
        public static MapPoint Project(double x, double z, double originX, double originZ, double range, double radius) {
            if (!Telemetry.Finite(range) || range <= 0 || !Telemetry.Finite(radius) || radius <= 0) throw new ArgumentOutOfRangeException("range");
            double dx = x - originX, dz = z - originZ;
            double distance = Math.Sqrt(dx*dx + dz*dz);
            // Points beyond range are pulled onto the rim: with range 100, radius 50 and distance
            // 200, scale is 0.25, so dx 200 maps to X 50 and Clamped is true.
            double scale = radius / Math.Max(range, distance);
            // Z is negated so that world north points up on screen.
            return new MapPoint { X = dx*scale, Y = -dz*scale, Distance = distance, Clamped = distance > range };
        }
        /// <summary>
        /// Sectors are centred on each name: -10 normalises to 350, and floor(372.5/45)=8 wraps to
        /// 0, which is N.
        /// </summary>
        public static string Compass(double degrees) { string[] names = {"N","NE","E","SE","S","SW","W","NW"}; return names[(int)Math.Floor(((degrees % 360 + 360) % 360 + 22.5) / 45) % 8]; }
    }
}
