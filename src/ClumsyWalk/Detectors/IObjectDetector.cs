/*
 * The detectors' common calls, through which the runtime runs any detector by name. A detector
 * that has only one of the two leaves the other to its default, which throws
 * NotSupportedException.
 */
using ClumsyCore.Utilities;
using FundamentalLib;
using System;
using System.Collections.Generic;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public interface IObjectDetector
    {
        LineSegment DetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem guessCoordinateSystem,
            CoordinateSystem outCoordinateSystem, List<DetectFilter> filters)
        {
            throw new NotSupportedException();
        }

        List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem, List<DetectFilter> filters)
        {
            throw new NotSupportedException();
        }
    }
}
