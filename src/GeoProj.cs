/*
 * Converts between degrees of longitude and latitude and flat metres around a reference point,
 * using the ellipsoid semi-axes a and b and the squared eccentricity e2. Init asks the
 * geoInitialize delegate for B0, cosB0, L0, W and W3, in that order. The delegate and all five
 * values are NonSerialized, so both must be set again after deserialization before any conversion.
 */
using System;

namespace GartaRex
{
    [Serializable]
    public class GeoProj
    {
        static readonly double a = 6378137;
        static readonly double b = 6356752.3142;
        static readonly double f = (a - b) / a;
        internal static readonly double e2 = 2 * f - f * f;
        [NonSerialized]
        public Project.geoInit geoInitialize;
        [NonSerialized]
        public double W;
        [NonSerialized]
        public double W3;
        [NonSerialized]
        public double B0;
        [NonSerialized]
        public double cosB0;
        [NonSerialized]
        public double L0;
        public GeoProj() { }
        public GeoProj(Project.geoInit geoI) {
            geoInitialize = geoI;
        }
        public void Init(PointD GeoRef) {
            double[] arr = geoInitialize(GeoRef);            
            B0 = arr[0]; cosB0 = arr[1]; L0 = arr[2]; W = arr[3]; W3 = arr[4];            
        }
        public double lonToX(double lon)
        {
            // Scales the angle from L0 in radians: with cosB0 and W equal to 1, one degree gives
            // 6378137 · π / 180 ≈ 111319.
            return a * cosB0 / W * (lon * Math.PI / 180 - L0);
        }
        public double latToY(double lat)
        {
            return a * (1 - e2) / W3 * (lat * Math.PI / 180 - B0);
        }
        public double xToLon(double x)
        {
            return (x / a / cosB0 * W + L0) * 180 / Math.PI;
        }
        public double yToLat(double y)
        {
            return (y / a / (1 - e2) * W3 + B0) * 180 / Math.PI;
        }
    }
}
