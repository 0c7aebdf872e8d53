/*
 * Models one drop cable from a DropNode to a Home along a chain of poles and works out its length
 * and its on-screen route. The constructor needs its inputs in a fixed order: DefineLength adds
 * HomeRun.Length to the pole-to-pole distances, then DefDrawPath reads crpath to claim a free side
 * lane in each CableRun's OccupiedGraphPos. It then builds a polyline offset from the pole line by
 * that lane. The claimed index stays in DrawPos so FreeDrawPath can release exactly the same
 * slots. The ConnPoint helpers pick a point on a Home's FloorPlan edge, and CrossLines finds the
 * last corner of the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using System.Xml.Linq;

namespace GartaRex
{
     [Serializable]
     public class DropCable:NetElement
    {
            /// <summary>
            /// Straight pole-to-pole distances plus HomeRun.Length; only DefineLength writes it, so
            /// it goes stale if poles move until that runs again.
            /// </summary>
            public float Length;
            public DropNode Drop_Node;
            public Home Home_Connected;
            public int NumberOfSignals;
            public HomeRun HomeRun;
            /// <summary>
            /// PolesList[i] and PolesList[i + 1] are taken as the ends of crpath[i]; a run whose
            /// Pole1 is not PolesList[i] is treated as traversed in reverse.
            /// </summary>
            public List<Pole> PolesList = new List<Pole>();
            public List<CableRun> crpath = new List<CableRun>();
            /// <summary>
            /// Offset polyline in map coordinates; null when the pole list is empty.
            /// </summary>
            public List<PointF> DrawPath = new List<PointF>();

            public static Pen DropCablePen = new Pen(Color.Green, 0.3F);
            public int HomeRunSuspensionType = 0;
            /// <summary>
            /// Lane index claimed in every run of crpath, odd for one side and even for the other;
            /// FreeDrawPath reuses it, so it must not change between claiming and releasing.
            /// </summary>
            private int DrawPos = 0;

            /// <summary>
            /// hr must be non-null because DefineLength reads HomeRun.Length, and crpath must be
            /// assigned before DefDrawPath because the lane search indexes it alongside path.
            /// </summary>
            public DropCable(DropNode node, Home home, List<Pole> path, List<CableRun> crp, HomeRun hr, int nsig, int jdr)
                {
                Drop_Node = node;
                Home_Connected = home;
                PolesList = path;
                crpath = crp;
                HomeRun = hr;
                NumberOfSignals = nsig;
                DefineLength();
                DrawPath = DefDrawPath(node, home, path, jdr);
                }

            /// <summary>
            /// Clears the lane slots that DefDrawPath set. Call it before dropping the cable or
            /// rebuilding its path, or the slots stay true and later cables through those spans are
            /// pushed to outer lanes.
            /// </summary>
            public void FreeDrawPath()
            {
                List<Pole> polesList = PolesList;
                int Npoles=polesList.Count;
                // A single-pole cable claimed no lane, so there is nothing to clear.
                if (Npoles > 1)
                {
                    for (int i = 0; i < crpath.Count(); i++)
                    {
                        CableRun cr = crpath[i];
                        bool reverse = false;
                        if (cr.Pole1!=polesList[i]) reverse = true;
                        int pos = DrawPos;
                        // Parity gives back the side, because DefDrawPath starts at 3 for one side
                        // or 4 for the other and steps by 2. For example, DrawPos 5 on a reversed
                        // run clears slot 6, the same slot the claim set.
                        bool oddpos = (DrawPos % 2) > 0;
                        if (oddpos & reverse) pos = DrawPos + 1;
                        if (!oddpos & reverse) pos = DrawPos - 1;
                        cr.OccupiedGraphPos[pos] = false;

                    }
                }
            }

        /// <summary>
        /// Produces the same points as the four-argument overload below, which is the one the
        /// constructor calls; the home-direction vector computed for the last corner is overwritten
        /// before use.
        /// </summary>
        private List<PointF> DefDrawPath(DropNode node, Home home, List<Pole> path)
        {
            int Npoles = path.Count;
            if (Npoles < 1) return null;
            List<PointF> dpath = new List<PointF>();
            dpath.Add(path[0].Coords);
            if (Npoles==1)
            {
                dpath.Add(home.ConnectionPoint);
                return dpath;
            }
            bool rotl = false;
            
            float x1 = path[Npoles - 1].Coords.X - path[Npoles - 2].Coords.X;
            float y1 = path[Npoles - 1].Coords.Y - path[Npoles - 2].Coords.Y;
            float x2 = home.ConnectionPoint.X - path[Npoles - 2].Coords.X;
            float y2 = home.ConnectionPoint.Y - path[Npoles - 2].Coords.Y;
            if ((x1 * y2 - y1 * x2) >= 0) rotl = true;
            float sgn = -0.5F;
            if (rotl) sgn = 0.5F;

            DrawPos = 3;
            if (!rotl) DrawPos = 4;
            bool found = true;
            for (int ipos = DrawPos; ipos < 20; ipos += 2)
            {
                found = true;
                for (int i = 0; i < crpath.Count(); i++)
                {
                    CableRun cr = crpath[i];
                    bool reverse = false;
                    if (cr.Pole1 != path[i]) reverse = true;
                    int pos = ipos;
                    if (rotl & reverse) pos = ipos + 1;
                    if (!rotl & reverse) pos = ipos - 1;
                    if (cr.OccupiedGraphPos[pos])
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    DrawPos = ipos;
                    break;
                }
            }
            for (int i = 0; i < crpath.Count(); i++)
            {
                CableRun cr = crpath[i];
                bool reverse = false;
                if (cr.Pole1 != path[i]) reverse = true;
                int pos = DrawPos;
                if (rotl & reverse) pos = DrawPos + 1;
                if (!rotl & reverse) pos = DrawPos - 1;
                cr.OccupiedGraphPos[pos] = true;
            }
            int dpos = (DrawPos + 1) / 2 + 1;
            

            x1 = path[1].Coords.X - path[0].Coords.X;
            y1 = path[1].Coords.Y - path[0].Coords.Y;
            float mod = (float)Math.Sqrt(x1 * x1 + y1 * y1);
            x1 *= sgn / mod;
            y1 *= sgn / mod;
            x2 = -y1;
            y2 = x1;
            int d2 = (Math.Max(1, 7 - dpos))*Math.Sign(sgn);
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
                float cost = -x1 * x2 - y1 * y2;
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
            x1 = home.ConnectionPoint.X - path[Npoles - 1].Coords.X;
            y1 = home.ConnectionPoint.Y - path[Npoles - 1].Coords.Y;
            mod = (float)Math.Sqrt(x1 * x1 + y1 * y1);
            x1 *= Math.Abs(sgn) / mod;
            y1 *= Math.Abs(sgn) / mod;
            x2 = path[Npoles - 1].Coords.X - path[Npoles - 2].Coords.X;
            y2 = path[Npoles - 1].Coords.Y - path[Npoles - 2].Coords.Y;
            float mod2 = (float)Math.Sqrt(x2 * x2 + y2 * y2);
            x1 = -y2 * sgn / mod2;
            y1 = x2 * sgn / mod2;
            PointF p1 = new PointF(path[Npoles - 1].Coords.X + dpos * x1, path[Npoles - 1].Coords.Y + dpos * y1);
            PointF p2 = home.ConnectionPoint;
            dpath.Add(CrossLines(p, p1, path[Npoles - 1].Coords, p2));
            dpath.Add(p2);
            return dpath;
        }


        /// <summary>
        /// Builds the route in order: first pole centre, a point pushed off the first span, a
        /// mitred corner beside each inner pole, the corner where the offset line meets the
        /// pole-to-home line, then the home connection point.
        /// </summary>
        private List<PointF> DefDrawPath(DropNode node, Home home, List<Pole> path, int jd)
        {
            int Npoles = path.Count;
            // An empty pole list yields null; a single pole gives a straight segment to the home
            // and claims no lane.
            if (Npoles < 1) return null;
            List<PointF> dpath = new List<PointF>();
            dpath.Add(path[0].Coords);
            if (Npoles == 1)
            {
                dpath.Add(home.ConnectionPoint);
                return dpath;
            }
            bool rotl = false;

            float x1 = path[Npoles - 1].Coords.X - path[Npoles - 2].Coords.X;
            float y1 = path[Npoles - 1].Coords.Y - path[Npoles - 2].Coords.Y;
            float x2 = home.ConnectionPoint.X - path[Npoles - 2].Coords.X;
            float y2 = home.ConnectionPoint.Y - path[Npoles - 2].Coords.Y;
            // The cross product of the last span and the vector to the home picks the side. For
            // example, a last span along +X with the home at +Y gives x1*y2 > 0, so rotl is set:
            // sgn becomes +0.5 and odd lanes are used; otherwise sgn is -0.5 and even lanes are
            // used.
            if ((x1 * y2 - y1 * x2) >= 0) rotl = true;
            float sgn = -0.5F;
            if (rotl) sgn = 0.5F;

            DrawPos = 3;
            if (!rotl) DrawPos = 4;
            bool found = true;
            // Tries lanes of one parity from 3 or 4 up to 19 and takes the first one free on every
            // run. If none is free, DrawPos keeps its start value and the cable shares that lane.
            // Indices reach 20, so OccupiedGraphPos needs at least 21 entries.
            for (int ipos = DrawPos; ipos < 20; ipos += 2)
            {
                found = true;
                for (int i = 0; i < crpath.Count(); i++)
                {
                    CableRun cr = crpath[i];
                    bool reverse = false;
                    // On a reversed run the same physical side has the partner index, so lanes
                    // pair up as (3,4), (5,6) and so on; lane 3 checked on a reversed run reads
                    // slot 4.
                    if (cr.Pole1 != path[i]) reverse = true;
                    int pos = ipos;
                    if (rotl & reverse) pos = ipos + 1;
                    if (!rotl & reverse) pos = ipos - 1;
                    if (cr.OccupiedGraphPos[pos])
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    DrawPos = ipos;
                    break;
                }
            }
            // Marks the chosen lane on every run so later cables through these spans pick another
            // one.
            for (int i = 0; i < crpath.Count(); i++)
            {
                CableRun cr = crpath[i];
                bool reverse = false;
                if (cr.Pole1 != path[i]) reverse = true;
                int pos = DrawPos;
                if (rotl & reverse) pos = DrawPos + 1
                    ;
                if (!rotl & reverse) pos = DrawPos - 1;
                cr.OccupiedGraphPos[pos] = true;
            }
            // Turns a lane into a distance step shared by both members of a pair: lanes 3 and 4
            // give 3, lanes 5 and 6 give 4, lane 19 gives 11. The side comes only from the sign of
            // sgn.
            int dpos = (DrawPos + 1) / 2 + 1;


            x1 = path[1].Coords.X - path[0].Coords.X;
            y1 = path[1].Coords.Y - path[0].Coords.Y;
            float mod = (float)Math.Sqrt(x1 * x1 + y1 * y1);
            x1 *= sgn / mod;
            y1 *= sgn / mod;
            x2 = -y1;
            y2 = x1;
            // The sign of d2 cancels the sign of sgn in x1, so the push along the first span
            // always points toward the second pole. With dpos 3 the point sits 2 units along and
            // 1.5 aside; from dpos 6 upward the push is 0.5, so outer lanes leave the pole sooner.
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
                // cost is the cosine of the angle at the pole between the back and forward spans,
                // and sint is the sine of half that angle. A straight line gives cost -1 and sint
                // 1; a right angle gives sint about 0.707, stretching the offset about 1.41 times
                // so it stays dpos*0.5 from both spans.
                float cost = -(x1 * x2 + y1 * y2);
                float sint = (float)Math.Sqrt((1 - cost) / 2);
                // The sum of the two unit directions runs along the bisected direction of travel;
                // its perpendicular, scaled by sgn, is the mitre direction.
                x1 += x2;
                y1 += y2;
                mod = (float)Math.Sqrt(x1 * x1 + y1 * y1);
                x1 *= sgn / mod;
                y1 *= sgn / mod;
                x2 = -y1;
                y2 = x1;
                // When the path nearly doubles back (a turn sharper than about 168 degrees), the
                // stretch is skipped so the corner does not shoot far out.
                if (sint >= 0.1)
                {
                    x2 /= sint;
                    y2 /= sint;
                }
                p = new PointF(path[i].Coords.X + dpos * x2, path[i].Coords.Y + dpos * y2);
                dpath.Add(p);

            }

            // p1 is the last pole shifted dpos*0.5 sideways. The line from the last offset point p
            // through p1 is crossed with the pole-to-home line, so the cable turns toward the home
            // beside the pole rather than at its centre.
            x2 = path[Npoles - 1].Coords.X - path[Npoles - 2].Coords.X;
            y2 = path[Npoles - 1].Coords.Y - path[Npoles - 2].Coords.Y;
            float mod2 = (float)Math.Sqrt(x2 * x2 + y2 * y2);
            x1 = -y2 * sgn / mod2;
            y1 = x2 * sgn / mod2;
            x2 *= Math.Abs(sgn) / mod2;
            y2 *= Math.Abs(sgn) / mod2;
            PointF p1 = new PointF(path[Npoles - 1].Coords.X + dpos * x1, path[Npoles - 1].Coords.Y + dpos * y1);
            PointF p2 = home.ConnectionPoint;
            dpath.Add(CrossLines(p, p1, path[Npoles - 1].Coords, p2));
            dpath.Add(p2);
            return dpath;
        }

        /// <summary>
        /// Takes the FloorPlan edge whose two vertices have the smallest summed distance to the
        /// pole and orders it so a is the nearer vertex. It returns the point (jd + 1) fifths from
        /// a toward b, so jd 0 gives 1/5 and jd 4 gives b.
        /// </summary>
        private PointF ConnPoint(Home home, Pole pole, int jd)  //connection node near polesite
        {
            double d = Double.MaxValue;
            int a = 0, b = 0;
            // With fewer than two FloorPlan vertices the loop never runs and a = b = 0, so a
            // one-point plan returns that point.
            for (int i = 0; i < home.FloorPlan.Length - 1; i++)
            {
                double d1 = MathX.Distance(pole.Coords, home.FloorPlan[i]);
                double d2 = MathX.Distance(pole.Coords, home.FloorPlan[i + 1]);
                if (d1 + d2 < d)
                {
                    d = d1 + d2;
                    a = i;
                    b = i + 1;
                    if (d2 < d1)
                    {
                        a = i + 1;
                        b = i;
                    }
                    
                }
            }
            float dx = (home.FloorPlan[b].X - home.FloorPlan[a].X) / 5;
            float dy = (home.FloorPlan[b].Y - home.FloorPlan[a].Y) / 5;
            float x = home.FloorPlan[a].X + (jd+1) * dx;
            float y = home.FloorPlan[a].Y + (jd+1) * dy;
            return new PointF(x, y);
        }
        /// <summary>
        /// Chooses the edge by the same summed distance, but a is the vertex nearer the infinite
        /// line through pole2 and pole. It steps in quarters, so jd 0 returns a and jd 4 returns b.
        /// </summary>
        private PointF ConnPoint2(Home home, Pole pole, Pole pole2, int jd)  //connection node near polesite
        {
            double d = Double.MaxValue;
            int a = 0, b = 0;
            for (int i = 0; i < home.FloorPlan.Length - 1; i++)
            {
                double d1 = MathX.Distance(pole.Coords, home.FloorPlan[i])+MathX.Distance(pole.Coords, home.FloorPlan[i + 1]);
                double d2 = DistanceToLine(home.FloorPlan[i], pole2.Coords, pole.Coords);
                double d3 = DistanceToLine(home.FloorPlan[i + 1], pole2.Coords, pole.Coords);
                if (d1 < d)
                {
                    d = d1;
                    a = i;
                    b = i + 1;
                    if (d3 < d2)
                    {
                        a = i + 1;
                        b = i;
                    }
                }
            }
            float dx = (home.FloorPlan[b].X - home.FloorPlan[a].X) / 4;
            float dy = (home.FloorPlan[b].Y - home.FloorPlan[a].Y) / 4;
            float x = home.FloorPlan[a].X + jd * dx;
            float y = home.FloorPlan[a].Y + jd * dy;
            return new PointF(x, y);
        }
        /// <summary>
        /// Same edge and ordering as ConnPoint, but in quarter steps from jd itself, so jd 0
        /// returns the nearer vertex.
        /// </summary>
        private PointF ConnPoint3(Home home, Pole pole, int jd)  //connection node near polesite
        {
            double d = Double.MaxValue;
            int a = 0, b = 0;
            for (int i = 0; i < home.FloorPlan.Length - 1; i++)
            {
                double d1 = MathX.Distance(pole.Coords, home.FloorPlan[i]);
                double d2 = MathX.Distance(pole.Coords, home.FloorPlan[i + 1]);
                double d12 = d1+d2; 
                if (d12 < d)
                {
                    d = d12;
                    a = i;
                    b = i + 1;
                    if (d2 < d1)
                    {
                        a = i + 1;
                        b = i;
                    }

                }
            }
            float dx = (home.FloorPlan[b].X - home.FloorPlan[a].X) / 4;
            float dy = (home.FloorPlan[b].Y - home.FloorPlan[a].Y) / 4;
            float x = home.FloorPlan[a].X + jd * dx;
            float y = home.FloorPlan[a].Y + jd * dy;
            return new PointF(x, y);
        }


        /// <summary>
        /// Perpendicular distance from p to the infinite line p1-p2, found as |p - p1| times the
        /// sine of the angle between p - p1 and the line. For example, p1 (0,0), p2 (10,0) and p
        /// (3,4) give a = 5, sine 0.8 and distance 4.
        /// </summary>
        private float DistanceToLine(PointF p, PointF p1, PointF p2)
        {
            float dx12 = (p2.X - p1.X);
            float dy12 = (p2.Y - p1.Y);
            float a12 = (float)Math.Sqrt(dx12 * dx12 + dy12 * dy12);
            float cosx12 = dx12 / a12;
            float sinx12 = dy12 / a12;
            float dx = p.X - p1.X;
            float dy = p.Y - p1.Y;
            float a = (float)Math.Sqrt(dx * dx + dy * dy);
            float cosx = dx / a;
            float sinx = dy / a;
            float sin_a_ksi = cosx12 * sinx - sinx12 * cosx;
            float dist = a * Math.Abs(sin_a_ksi);
            return dist;
        }

        /// <summary>
        /// Solves p1 + alpha*(p2 - p1) on line q, with den the cross product of the two directions.
        /// For example, p (0,1)-(2,1) and q (1,0)-(1,5) give den 10, num 5 and alpha 0.5, so the
        /// result is (1,1).
        /// </summary>
        private PointF CrossLines(PointF p1, PointF p2, PointF q1, PointF q2)  // line p1 - p2  and line q1 - q2
        {
            float dx12 = (p2.X - p1.X);
            float dy12 = (p2.Y - p1.Y);
            float dx1x = (q2.X - p1.X);
            float dy1x = (q2.Y - p1.Y);
            float dxy = (q2.X - q1.X);
            float dyy = (q2.Y - q1.Y);
            float a12 = (float)Math.Sqrt(dxy * dxy + dyy * dyy);
            float den = -dxy * dy12 + dyy * dx12;
            float num = -dxy * dy1x + dyy * dx1x;
            // Near-parallel lines, or a crossing farther from q1 than q1 is from q2, fall back to
            // p2.
            if (Math.Abs(den) < 0.001) return p2;
            float alpha = num / den;
            PointF p = new PointF(p1.X + alpha * dx12, p1.Y + alpha * dy12);
            float dst = (float)Math.Sqrt((p.X - q1.X) * (p.X - q1.X) + (p.Y - q1.Y) * (p.Y - q1.Y));
            if (dst > a12) return p2;
            return new PointF(p1.X + alpha * dx12, p1.Y + alpha * dy12);
        }


        public override void Draw(Graphics gr)
        {
            if (Selected)
            {
                DrawSelected(gr);
            }
            else
            {
                gr.DrawLines(DropCablePen, DrawPath.ToArray());
            }
        }
        /// <summary>
        /// Draws segment by segment with the same pen as Draw, so a selected drop cable keeps its
        /// colour and width.
        /// </summary>
        public override void DrawSelected(Graphics gr)
        {
            for (int i = 0; i < DrawPath.Count - 1; i++)
                gr.DrawLine(DropCablePen, DrawPath[i], DrawPath[i + 1]);
        }
        /// <summary>
        /// Assumes HomeRun is non-null; the pole part sums straight spans, and the route's offsets
        /// do not count toward the length.
        /// </summary>
        public float DefineLength()
        {
            Length = 0;
            PointF p;
            PointF p1;
            for (int i = 0; i < PolesList.Count - 1; i++)
            {
                p = PolesList[i].Coords;
                p1 = PolesList[i + 1].Coords;
                Length += (float)Math.Sqrt(
                    (p.X - p1.X) * (p.X - p1.X) + (p.Y - p1.Y) * (p.Y - p1.Y)
                    );
            }
            Length += HomeRun.Length;
            return Length;
        }
        /// <summary>
        /// Returns the cached value without recomputing it.
        /// </summary>
        public float DropCableLength()
        {
            return Length;
        }

    }
}
