/*
 * Bundles a predicate over 2D points with the coordinate system those points are expressed in;
 * detectors accept lists of these as an optional filters argument.
 */
using ClumsyCore.Utilities;
using System;
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using ClumsyCore;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class DetectFilter
    {
        public CoordinateSystem coordinateSystem;
        public Func<Vector2, bool> testFunction;

        public DetectFilter(CoordinateSystem coordinate, Func<Vector2, bool> test)
        {
            this.coordinateSystem = coordinate;
            this.testFunction = test;
        }
    }
}
