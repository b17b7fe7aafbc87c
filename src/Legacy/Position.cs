/*
 * Plain data holder for one vision detection result, with no behaviour; callers read and write its
 * public fields directly.
 */
using ClumsyCore.Utilities;

namespace ClumsyDance.Legacy
{
    public class Position
    {
        //Center point of the given points， Camera frame
        public double srcX;
        public double srcY;
        //Center point of the goal. Camera frame
        public double dstX;
        public double dstY;
        //Width of the goal in camera image
        public double width;
        //Vision detect confidence
        public double conf;

    }
}
