/*
 * Models a distribution cable along a chain of poles, with a type and fibre count taken from
 * static defaults. The constructor counts the spans, sums RouteLength and builds a drawing path.
 * That path claims one of two side lanes (1 or 2) in each CableRun's OccupiedGraphPos, so that
 * cables sharing spans are drawn apart. FreeDrawPath releases the same slots using the stored
 * DrawPos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using System.Xml.Linq;

namespace GartaRex
{
    [Serializable]
    public class DistrCable : NetElement
    {
        public int NumberOfFibers;
        /// <summary>
        /// Fibre count assigned by the constructor according to the cable type: wrap gets 2 and
        /// adss gets 8.
        /// </summary>
        public static int DefaultNumberOfFibers4wrap=2;
        public static int DefaultNumberOfFibers4adss = 8;
        public CableType type = CableType.adss;
        public static CableType DefaultType = CableType.adss;
        public List<Pole> PolesList = new List<Pole>();
        public List<CableRun> crpath = new List<CableRun>();
        public List<PointF> DrawPath = new List<PointF>();
        /// <summary>
        /// Equals the pole count minus one, or 0 for fewer than two poles.
        /// </summary>
        public int NumDistrCableRuns;
        public float RouteLength;

        public static Pen DistrCablePen = new Pen(Color.Blue, 0.4F);
        /// <summary>
        /// Selection only switches the colour to DodgerBlue; the width stays 0.4.
        /// </summary>
        public static Pen SelDistrCablePen = new Pen(Color.DodgerBlue, 0.4F);
        /// <summary>
        /// Lane 1 or 2; lane 1 puts the cable on the sgn = +0.5 side, lane 2 on the -0.5 side.
        /// </summary>
        private int DrawPos;

        public DistrCable(List<Pole> path, List<CableRun> crp)
        {
            PolesList = path;
            crpath = crp;
            type = DefaultType;
            NumberOfFibers = DefaultNumberOfFibers4wrap;
            if (type==CableType.adss) NumberOfFibers = DefaultNumberOfFibers4adss;
            RouteLength = 0;
            NumDistrCableRuns = 0;
            for (int i=0;i<PolesList.Count-1;i++)
            {
                NumDistrCableRuns++;
                RouteLength += (float)MathX.Distance(PolesList[i].Coords, PolesList[i+1].Coords);
            }
            DrawPath = DefDrawPath(PolesList);
        }
        public override void Draw(Graphics gr)
        {
            if (DrawPath.Count > 1)
            {
                if (Selected)
                {
                    DrawSelected(gr);
                }
                else
                {
                    gr.DrawLines(DistrCablePen, DrawPath.ToArray());
                }
            }
        }
        public override void DrawSelected(Graphics gr)
        {
            gr.DrawLines(SelDistrCablePen, DrawPath.ToArray());
        }


        /// <summary>
        /// Parity maps the lane exactly as the claim did: 1 on a reversed run clears slot 2, and 2
        /// clears slot 1, matching 3 - DrawPos.
        /// </summary>
        public void FreeDrawPath()
        {
            List<Pole> polesList = PolesList;
            int Npoles = polesList.Count;
            if (Npoles > 1)
            {
                for (int i = 0; i < crpath.Count(); i++)
                {
                    CableRun cr = crpath[i];
                    bool reverse = false;
                    if (cr.Pole1 != polesList[i]) reverse = true;
                    int pos = DrawPos;
                    bool oddpos = (DrawPos % 2) > 0;
                    if (oddpos & reverse) pos = DrawPos + 1;
                    if (!oddpos & reverse) pos = DrawPos - 1;
                    cr.OccupiedGraphPos[pos] = false;
                }
            }
        }
        /// <summary>
        /// Fewer than two poles gives an empty path, which is not drawn. Otherwise the path starts
        /// and ends at the pole centres with an offset line between them.
        /// </summary>
        private List<PointF> DefDrawPath(List<Pole> path)
        {
            int Npoles = path.Count;
            if (Npoles < 2) return new List<PointF>();
            List<PointF> dpath = new List<PointF>();
            dpath.Add(path[0].Coords);
            // Counts, over all runs, how often lane 1 and lane 2 are already taken, reading the
            // partner slot 3 - lane on reversed runs.
            int[] Count = new int[2];
            for (int iudr=1;iudr<3;iudr++)
            {
                for (int i=0;i<crpath.Count();i++)
                {
                    CableRun cr = crpath[i];
                    bool reverse = false;
                    if (cr.Pole1 != path[i]) reverse = true;
                    int pos = iudr;
                    if (reverse) pos = 3 - iudr;
                    if (cr.OccupiedGraphPos[pos])
                    {
                        Count[iudr - 1]++;
                    }
                }
            }
            DrawPos = 1;
            // Lane 1 wins ties, so the first cable on a span takes lane 1 and the next one takes
            // lane 2.
            if (Count[0] > Count[1]) DrawPos = 2;
            for (int i = 0; i < crpath.Count(); i++)
            {
                CableRun cr = crpath[i];
                bool reverse = false;
                if (cr.Pole1 != path[i]) reverse = true;
                int pos = DrawPos;
                if (reverse) pos = 3 - DrawPos;
                cr.OccupiedGraphPos[pos] = true;
            }
            // Both lanes give dpos 2, so the line sits 1 unit to one side and the lanes differ
            // only in side.
            int dpos = (DrawPos + 1) / 2 + 1;
            bool rotl = DrawPos == 1;
            float sgn = -0.5F;
            if (rotl) sgn = 0.5F;
            float x1 = path[1].Coords.X - path[0].Coords.X;
            float y1 = path[1].Coords.Y - path[0].Coords.Y;
            float mod = (float)Math.Sqrt(x1 * x1 + y1 * y1);
            x1 *= sgn / mod;
            y1 *= sgn / mod;
            float x2 = -y1;
            float y2 = x1;
            // The first point is 2.5 units along the first span (max(1, 5) * 0.5) and 1 unit
            // aside.
            int d2 = (Math.Max(1, 7 - dpos)) * Math.Sign(sgn);
            PointF p = new PointF(dpath[0].X + d2 * x1 + dpos * x2, dpath[0].Y + d2 * y1 + dpos * y2);
            dpath.Add(p);
            for (int i = 1; i < Npoles - 1; i++)
            {
                x1 = path[i + 1].Coords.X - path[i].Coords.X;
                y1 = path[i + 1].Coords.Y - path[i].Coords.Y;
                mod = (float)Math.Sqrt(x1 * x1 + y1 * y1);
                x1 *= 1 / mod;
                y1 *= 1 / mod;
                x2 = path[i].Coords.X - path[i - 1].Coords.X;
                y2 = path[i].Coords.Y - path[i - 1].Coords.Y;
                float mod1 = (float)Math.Sqrt(x2 * x2 + y2 * y2);
                x2 *= 1 / mod1;
                y2 *= 1 / mod1;
                float cost = -(x1 * x2 + y1 * y2);
                float sint = (float)Math.Sqrt((1 - cost) / 2);
                x1 += x2;
                y1 += y2;
                mod = (float)Math.Sqrt(x1 * x1 + y1 * y1);
                x1 *= sgn / mod;
                y1 *= sgn / mod;
                x2 = -y1;
                y2 = x1;
                if (sint >= 0.1)
                {
                    x2 /= sint;
                    y2 /= sint;
                }
                p = new PointF(path[i].Coords.X + dpos * x2, path[i].Coords.Y + dpos * y2);
                dpath.Add(p);

            }
            x2 = path[Npoles - 1].Coords.X - path[Npoles - 2].Coords.X;
            y2 = path[Npoles - 1].Coords.Y - path[Npoles - 2].Coords.Y;
            float mod2 = (float)Math.Sqrt(x2 * x2 + y2 * y2);
            x1 = -y2*sgn/mod2;
            y1 = x2*sgn/mod2;
            // The end point is pulled back 2.5 units along the last span and offset 1 unit, then
            // the path closes at the last pole's centre.
            x2 = -x2* Math.Abs(sgn * (7 - dpos)) / mod2;
            y2 = -y2* Math.Abs(sgn * (7 - dpos)) / mod2;
            p = new PointF(path[Npoles - 1].Coords.X + x2 + dpos * x1, path[Npoles - 1].Coords.Y + y2 + dpos * y1);
            dpath.Add(p);
            dpath.Add(path[Npoles-1].Coords);
            return dpath;
        }
        public enum CableType
        {
            wrap,
            adss
        }
    }


}
