/*
 * Turns a 24-hour in-game clock into day or night state and the real seconds until the next
 * sunrise or sunset, and maps an hour to a signed sun angle.
 */
using System;

namespace RaftNavigator {
    [Serializable] public class DayCycle {
        public bool Available; public double Hour = -1; public bool IsDay; public double SecondsToChange = -1;
        public static DayCycle FromClock(double hour, double cycleMinutes, double sunrise, double sunset) {
            // Any invalid input gives the default, which has Available false and Hour and
            // SecondsToChange at -1.
            if (!Telemetry.Finite(hour) || hour < 0 || hour >= 24 || !Telemetry.Finite(sunrise) || !Telemetry.Finite(sunset) || sunrise < 0 || sunset > 24 || sunrise >= sunset) return new DayCycle();
            bool day = hour >= sunrise && hour < sunset;
            // Example: hour 20, sunrise 6, sunset 18 is night, so change is (6-20+24)%24 = 10
            // hours; with a 48-minute cycle that is 10*48*60/24 = 1200 seconds.
            double change = (((day ? sunset : sunrise) - hour + 24) % 24);
            return new DayCycle { Available=true, Hour=hour, IsDay=day, SecondsToChange=Telemetry.Finite(cycleMinutes)&&cycleMinutes>0?change*cycleMinutes*60/24:-1 };
        }
        /// <summary>
        /// Hour 0 gives 90, hour 6 gives 180, and hour 12 gives 270, which wraps to -90.
        /// </summary>
        public static double SunAngle(double hour) { double a=(hour*15+90)%360; return a>180?a-360:a; }
    }
}
