/*
 * Starts GartaRex: one main window over a Project. GeoInit is the geoInit handed to every Project:
 * for a reference point it gives B0, cos B0, L0, W and W^3 on GeoProj's ellipsoid.
 */
using System;
using System.Windows.Forms;

namespace GartaRex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }

        public static double[] GeoInit(PointD geoRef)
        {
            double B0 = geoRef.Y * Math.PI / 180;
            double L0 = geoRef.X * Math.PI / 180;
            double W = Math.Sqrt(1 - GeoProj.e2 * Math.Sin(B0) * Math.Sin(B0));
            return new double[] { B0, Math.Cos(B0), L0, W, W * W * W };
        }
    }
}
