/*
 * Converts pixel distances to meters by scaling against a 0.6858 m, 1920x1080-pixel screen
 * diagonal.
 */
using System;

namespace MouseMileage {
public static class DistanceUnits {
  const double DiagonalMeters = 0.6858, WidthPx = 1920.0, HeightPx = 1080.0;
  public static double Meters(double pixels) {
    return pixels * DiagonalMeters / Math.Sqrt(WidthPx * WidthPx + HeightPx * HeightPx);
  }
}}
