/*
 * Places rectangular labels inside fixed bounds. Each accepted label is kept, so later labels
 * slide up or down to avoid it. A label that cannot fit comes back as the default struct with
 * Visible false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaftNavigator {
    public struct MapLabel {
        public double X,Y,Width,Height;
        public bool Visible;
        public bool Overlaps(MapLabel b) {
            return X < b.X+b.Width && X+Width > b.X && Y < b.Y+b.Height && Y+Height > b.Y;
        }
    }
    public class MapLabels {
        readonly double left,top,right,bottom; readonly List<MapLabel> placed=new List<MapLabel>();
        public MapLabels(double left,double top,double right,double bottom){this.left=left;this.top=top;this.right=right;this.bottom=bottom;}
        public MapLabel Place(double x,double y,double width,double height) {
            // A label larger than the bounds can never fit, so it is rejected before any search.
            if (width > right-left || height > bottom-top) return new MapLabel();
            x=Math.Max(left,Math.Min(right-width,x)); y=Math.Max(top,Math.Min(bottom-height,y));
            for (int i=0;i<60;i++) {
                // Offsets alternate down and up in growing steps; with height 10 they go 0, +14,
                // -14, +28, -28, and reach ±420 by the last try.
                double offset = i==0?0:((i+1)/2)*(height+4)*(i%2==1?1:-1);
                var candidate=new MapLabel{X=x,Y=y+offset,Width=width,Height=height,Visible=true};
                if (candidate.Y<top||candidate.Y+height>bottom)continue;
                // The test area is padded by 2 on each side, so placed labels keep a gap of at
                // least 4 between them.
                if (!placed.Any(p=>p.Overlaps(new MapLabel{X=candidate.X-2,Y=candidate.Y-2,Width=width+4,Height=height+4}))){placed.Add(candidate);return candidate;}
            }
            return new MapLabel();
        }
    }
}
