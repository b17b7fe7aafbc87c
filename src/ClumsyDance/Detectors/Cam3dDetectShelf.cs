/*
 * Public entry points of the shelf detector; each passes its arguments unchanged to a matching
 * private routine in the other part of this partial class. A small helper lets a Vector3 go
 * through the tuple-based LessMath.Transform2D.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Sensors;
using FundamentalLib;
using CalvanexProtect;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public partial class Cam3dDetectShelf:IObjectDetector
    {
        [LicenseOrBlock]
        public LineSegment DetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem guessCoordinateSystem = CoordinateSystem.OffsetOf, CoordinateSystem outCoordinateSystem = CoordinateSystem.OffsetOf, List<DetectFilter> filters = null)
        {
            return AccDetectWithGuess(sensorName, guess, guessCoordinateSystem, outCoordinateSystem, filters);
        }

        [LicenseOrBlock]
        public List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.OffsetOf, List<DetectFilter> filters = null)
        {
            return AccDetectAll(sensorName, outCoordinateSystem, filters);
        }

        /// <summary>
        /// Moves the vector's X and Y through LessMath.Transform2D and keeps its Z, the height,
        /// as it is. Callers pass posT, the combined robot-and-camera pose.
        /// </summary>
        Vector3 Transform2D(Tuple<float,float,float> pos, Vector3 vec)
        {
            var ret = LessMath.Transform2D(pos, Tuple.Create(vec.X, vec.Y, 0f));
            return new Vector3(ret.Item1, ret.Item2, vec.Z);
        }
    }
}
