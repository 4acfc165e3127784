/*
 * Makes a shark map marker, or null if the shark is inactive, dead or has non-finite coordinates.
 */
namespace RaftNavigator {
    public static class LiveMarkers {
        public static MapMarker Shark(string id,double x,double z,bool active,bool dead){
            return active && !dead && Telemetry.Finite(x)&&Telemetry.Finite(z)?new MapMarker{Id="shark:"+id,Kind="shark",Name="Shark",X=x,Z=z}:null;
        }
    }
}
