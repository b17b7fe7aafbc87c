/*
 * Result of an approach-path computation: one segment in world and vehicle coordinates, each from
 * its prolonged start to its end near the target, plus its length and the target's width.
 */
using ClumsyCore;
using ClumsyCore.Utilities;
using FundamentalLib;
using System.Numerics;
namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class PathResult
    {
        /// <summary>
        /// The path in world coordinate, turning to 90deg of left/rightmost seg , prolonged by pathlen
        /// </summary>
        public LineSegment WorldPath;
        /// <summary>
        /// In car coordinate, turning to 90deg, prolonged by pathlen
        /// </summary>
        public LineSegment CarPath;
        public double PathLen;
        public double targetWidth;

    }
}
