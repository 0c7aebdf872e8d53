/*
 * Defines the drawable network elements and the two kinds of home groups. Each element overrides
 * Draw and DrawSelected, and Draw switches to DrawSelected when Selected is set. FeederCable and
 * MessengerSegment pass drawing on to their member runs. FeederRun, MessengerRun and TransRun each
 * wrap a CableRun and draw along its two poles, while CableRun.Length is fixed when the CableRun
 * is built. DropCluster and Cluster derive a semi-transparent colour from Id. They surround their
 * homes with a polygon built by gift-wrapping, which repeatedly picks the next extreme point from
 * the current direction, and then push that polygon outward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;

namespace GartaRex
{
    /// <summary>
    /// A junction box on BasePole whose marker position is recomputed on every draw from the pole's
    /// current slot indices iS and jS.
    /// </summary>
    [Serializable]
    public class JunctionNode : NetElement
    {
        public static List<string> Types = new List<string>() { "МТОК-Л7-2", "МТОК-Л7-3" };
        public static List<string> Brackets = new List<string>() { "УПМК", "УПМК" };

        public static int DefaultType = 1; //"МТОК-Л7-3";
        private static Brush JunctionNodeBrush = new SolidBrush(Color.FromArgb(7, 7, 7));
        public int NumberOfPorts;
        public Pole BasePole;
        /// <summary>
        /// Top-left corner of the 6x6 marker from the last Draw or DrawSelected. CheckPos reads
        /// these, so hit-testing only matches after the node has been drawn, and both stay 0 before
        /// that.
        /// </summary>
        private float xplot;
        private float yplot;

        private static System.Drawing.Drawing2D.HatchBrush SelJunctionNodeBrush
            = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DarkDownwardDiagonal, Color.Black, Color.FromArgb(100, 100, 100));

        public int type;

        public JunctionNode(Pole pole)
        {
            BasePole = pole;
            NumberOfPorts = 3;
            type = DefaultType;
        }

        public bool CheckPos(PointF p)
        {
            // True when p lies within 4 units of the marker centre, which is 3 units right and
            // down from the stored corner; e.g. corner (100,50) gives centre (103,53), so (106,53)
            // at distance 3 hits and (107,53) does not.
            return Math.Sqrt((p.X - (this.xplot + 3)) * (p.X - (this.xplot + 3)) + (p.Y - (this.yplot + 3)) * (p.Y - (this.yplot + 3))) < 4;
        }

        public override void Draw(Graphics gr)
        {
            // NextSlot is called before either branch, so every Draw consumes a slot even when
            // selected; DrawSelected called on its own does not call it and reuses the current iS
            // and jS.
            this.BasePole.NextSlot();
            if (Selected)
            {
                this.DrawSelected(gr);
            }
            else
            {
                // Simplifies to X + 4*iS - 3: slot 1 sits 1 unit from the pole coordinate, slot 2
                // at 5, slot 3 at 9, so 6-unit markers are separated by 1-unit gaps; the same rule
                // with jS sets the row.
                this.xplot = BasePole.Coords.X + (this.BasePole.iS - 1) * 3 + this.BasePole.iS * 1;
                this.yplot = BasePole.Coords.Y + (this.BasePole.jS - 1) * 3 + this.BasePole.jS * 1;
                gr.FillEllipse(JunctionNodeBrush, this.xplot, this.yplot, 6, 6);
            }
        }

        public override void DrawSelected(Graphics gr)
        {
            this.xplot = BasePole.Coords.X + (this.BasePole.iS - 1) * 3 + this.BasePole.iS * 1;
            this.yplot = BasePole.Coords.Y + (this.BasePole.jS - 1) * 3 + this.BasePole.jS * 1;
            gr.FillEllipse(SelJunctionNodeBrush, this.xplot, this.yplot, 6, 6);
        }
    } //JunctionNode

    /// <summary>
    /// A straight span between two poles; Length is the Euclidean distance between them at
    /// construction and Weight is a cost that adds a large penalty for each end on a pole of type
    /// "столб".
    /// </summary>
    [Serializable]
    public class CableRun : NetElement
    {
        public static Pen CableRunPen = new Pen(Color.Red, 0.8f);
        public static Pen SelCableRunPen = new Pen(Color.Purple, 0.8f);
        public Pole Pole1;
        public Pole Pole2;

        public float Length;
        public float Weight;

        public int CrossedStreets;
        public bool[] OccupiedGraphPos = new bool[30];

        public CableRun(Pole p1, Pole p2)
        {
            this.Pole1 = p1;
            this.Pole2 = p2;

            this.Length = (float)Math.Sqrt((p1.Coords.X - p2.Coords.X) * (p1.Coords.X - p2.Coords.X) +
                (p1.Coords.Y - p2.Coords.Y) * (p1.Coords.Y - p2.Coords.Y));

            // Each "столб" end adds 10000 plus 1.5 times the length; e.g. a 40-unit span weighs 40
            // with no such end, 10100 with one and 20160 with both, so the 10000 step outweighs
            // the distance of ordinary spans.
            this.Weight = this.Length + (p1.type == "столб" ? 10000 + Length * 1.5f : 0) + (p2.type == "столб" ? 10000 + Length * 1.5f : 0);

        }
        public void Update()
        {

            // Re-derives Weight after pole types change, using the stored Length; Length itself is
            // not recomputed here, so it still reflects the pole positions at construction.
            this.Weight = this.Length + (Pole1.type == "столб" ? 10000 + Length * 1.5f : 0)
                + (Pole2.type == "столб" ? 10000 + Length * 1.5f : 0);
        }

        public override void Draw(Graphics gr)
        {
            if (Selected)
            {
                this.DrawSelected(gr);
            }
            else
                gr.DrawLine(CableRunPen, this.Pole1.Coords, this.Pole2.Coords);
        }

        public override void DrawSelected(Graphics gr)
        {
            gr.DrawLine(SelCableRunPen, this.Pole1.Coords, this.Pole2.Coords);
        }

    }//CableRun

    /// <summary>
    /// A drop line from a pole to a home; ConnectionPoint starts as (0,0), and drawing always runs
    /// from Pole.Coords to it.
    /// </summary>
    [Serializable]
    public class HomeRun : NetElement
    {
        public static Pen HomeRunPen = new Pen(Color.Red, 0.3f);
        public static Pen SelHomeRunPen = new Pen(Color.Purple, 0.3f);

        public Home Home;
        public PointF ConnectionPoint;
        public Pole Pole;

        public float Length = 0;
        public float WeightedLength = 0;
        public int CrossedStreets;
        public int CrossedCableRuns;

        public HomeRun(Home h, Pole p)
        {
            this.Home = h;
            this.Pole = p;
        }

        public override void Draw(Graphics gr)
        {
            if (Selected)
            {
                this.DrawSelected(gr);
            }
            else
                gr.DrawLine(HomeRunPen, this.Pole.Coords, this.ConnectionPoint);
        }

        public override void DrawSelected(Graphics gr)
        {
            gr.DrawLine(SelHomeRunPen, this.Pole.Coords, this.ConnectionPoint);
        }

    }//HomeRun

    /// <summary>
    /// Common base for runs that follow a CableRun; FeederRun and MessengerRun draw along its Pole1
    /// to Pole2 line.
    /// </summary>
    [Serializable]
    public class Run : NetElement
    {

        public CableRun CableRun;

        public Run()
        {
        }
    }

    [Serializable]
    public class FeederRun : Run
    {
        public static Pen FeederPen = new Pen(Color.OrangeRed, 1.5f);
        public static Pen SelFeederPen = new Pen(Color.SeaGreen, 1.5f);

        public FeederRun(CableRun cr)
        {
            this.CableRun = cr;
        }

        public override void Draw(Graphics gr)
        {
            if (Selected)
            {
                this.DrawSelected(gr);
            }
            else
                gr.DrawLine(FeederPen, this.CableRun.Pole1.Coords, this.CableRun.Pole2.Coords);
        }

        public override void DrawSelected(Graphics gr)
        {
            gr.DrawLine(SelFeederPen, this.CableRun.Pole1.Coords, this.CableRun.Pole2.Coords);
        }
    }//FeederRun

    /// <summary>
    /// A feeder as a list of FeederRuns; the list is stored by reference, and NumberOfFibers starts
    /// at DefaultNumberOfFibers.
    /// </summary>
    [Serializable]
    public class FeederCable : NetElement
    {
        public static int DefaultNumberOfFibers = 16;

        public List<FeederRun> FRList;

        public int NumberOfFibers;
        public FeederCable(List<FeederRun> frL)
        {
            this.FRList = frL;
            this.NumberOfFibers = DefaultNumberOfFibers;
        }

        public float Length()
        {
            // Sums the spans' CableRun lengths; an empty list gives 0.
            float feederLength = 0;
            this.FRList.ForEach(x => feederLength += x.CableRun.Length);
            return feederLength;
        }

        public override void Draw(Graphics gr)
        {
            // While the cable is selected, every run is drawn with the selected pen whatever its
            // own Selected flag says.
            if (Selected)
            {
                this.DrawSelected(gr);
            }
            else
                foreach (FeederRun c in this.FRList) c.Draw(gr);
        }

        public override void DrawSelected(Graphics gr)
        {
            foreach (FeederRun c in this.FRList) c.DrawSelected(gr);
        }
    }//FeederCable

    [Serializable]
    public class MessengerRun : Run
    {
        public static Pen MessengerPen;
        public static Pen SelectedMessengerPen;
        private static float[] dashValues;
        /// <summary>
        /// These static pens are shared by every MessengerRun. GDI+ scales the {4,2} dash pattern
        /// by pen width, so at width 0.8 the dashes are 3.2 units long with 1.6-unit gaps.
        /// </summary>
        static MessengerRun()
        {
            MessengerPen = new Pen(Color.FromArgb(1, 1, 1), 0.8f);
            SelectedMessengerPen = new Pen(Color.DarkViolet, 0.8f);
            MessengerRun.dashValues = new float[] { 4, 2 };
            MessengerPen.DashPattern = dashValues;
            SelectedMessengerPen.DashPattern = dashValues;
        }

        public MessengerRun(CableRun cr)
        {
            MessengerRun.MessengerPen.DashPattern = dashValues;
            SelectedMessengerPen.DashPattern = dashValues;
            this.CableRun = cr;
        }

        public override void Draw(Graphics gr)
        {
            if (Selected)
            {
                this.DrawSelected(gr);
            }
            else
                gr.DrawLine(MessengerPen, this.CableRun.Pole1.Coords, this.CableRun.Pole2.Coords);
        }

        public override void DrawSelected(Graphics gr)
        {
            gr.DrawLine(SelectedMessengerPen, this.CableRun.Pole1.Coords, this.CableRun.Pole2.Coords);
        }
    } //messengerRun

    /// <summary>
    /// Groups consecutive MessengerRuns; Length sums their CableRun lengths and returns 0 when the
    /// list is empty.
    /// </summary>
    [Serializable]
    public class MessengerSegment : NetElement //between Poles with JunctionNodes
    {
        public List<MessengerRun> MRList;

        public int Count
        {
            get { return MRList.Count; }
        }

        public MessengerSegment()
        {
            this.MRList = new List<MessengerRun>();
        }

        public void Add(MessengerRun mr)
        {
            this.MRList.Add(mr);
        }

        public float Length()
        {
            float MessengerSegmentLength = 0;
            this.MRList.ForEach(x => MessengerSegmentLength += x.CableRun.Length);
            return MessengerSegmentLength;
        }

        public override void Draw(Graphics gr)
        {
            if (Selected)
            {
                this.DrawSelected(gr);
            }
            else
                foreach (MessengerRun c in this.MRList) c.Draw(gr);
        }

        public override void DrawSelected(Graphics gr)
        {
            foreach (MessengerRun c in this.MRList) c.DrawSelected(gr);
        }
    }//messengerSegment

    /// <summary>
    /// Drawn like a MessengerRun but with a finer {2,1} dash, giving 1.2-unit dashes and 0.6-unit
    /// gaps at width 0.6; it derives from NetElement, not Run, so it carries its own CableRun
    /// field.
    /// </summary>
    [Serializable]
    public class TransRun : NetElement
    {
        public static Pen TransPen;
        public static Pen SelectedTransPen;
        private static float[] dashValues;
        static TransRun()
        {
            TransPen = new Pen(Color.FromArgb(1, 1, 1), 0.6f);
            SelectedTransPen = new Pen(Color.DarkViolet, 0.6f);
            TransRun.dashValues = new float[] { 2, 1 };
            TransPen.DashPattern = dashValues;
            SelectedTransPen.DashPattern = dashValues;
        }
        public CableRun CableRun;
        public bool Double;

        public TransRun(CableRun cr)
        {
            TransPen.DashPattern = dashValues;
            SelectedTransPen.DashPattern = dashValues;
            this.CableRun = cr;
        }

        public override void Draw(Graphics gr)
        {
            if (Selected)
            {
                this.DrawSelected(gr);
            }
            else
                gr.DrawLine(TransPen, this.CableRun.Pole1.Coords, this.CableRun.Pole2.Coords);
        }

        public override void DrawSelected(Graphics gr)
        {
            gr.DrawLine(SelectedTransPen, this.CableRun.Pole1.Coords, this.CableRun.Pole2.Coords);
        }
    }

    /// <summary>
    /// A group of subscriber homes shown as a filled polygon; the three constructors differ in how
    /// that polygon is obtained.
    /// </summary>
    [Serializable]
    public class DropCluster : NetElement
    {
        private static Random rnd = new Random();
        public int Nhomes;

        public List<Home> HomeList;
        private Color brushColor;

        public PointF[] WrappingPolygon;

        public Brush ClusterBrush { get { return new SolidBrush(brushColor); } }

        public DropCluster(List<PointF> pL)
        {
            this.HomeList = new List<Home>();
            // Colour comes from Id: r cycles through 3 values, g through 5, b through 7 by
            // hundreds of Id, and even Ids rotate the channels; e.g. Id 7 gives (140,130,50), Id 4
            // gives (140,210,50) rotated to (210,50,140). Alpha 87 makes the fill
            // semi-transparent.
            int r = 50 + 90 * (Id % 3);
            int g = 50 + 40 * (Id % 5);
            int b = 50 + 25 * (Id / 100 % 7);
            if (Id % 2 == 0)
            {
                int m = r; r = g; g = b; b = m;
            }
            this.brushColor = Color.FromArgb(87, r, g, b);
            // The given points are used as the polygon as they are, with no hull and no
            // enlargement.
            this.WrappingPolygon = pL.ToArray();
        }

        public DropCluster(List<Home> hl)
        {
            // The hull comes from the homes' coordinates, each pushed 7 units outward by Scale; an
            // empty list throws when reading vert[0].
            this.HomeList = new List<Home>(hl);
            int r = 50 + 90 * (Id % 3);
            int g = 50 + 40 * (Id % 5);
            int b = 50 + 25 * (Id / 100 % 7);
            if (Id % 2 == 0)
            {
                int m = r; r = g; g = b; b = m;
            }
            this.brushColor = Color.FromArgb(87, r, g, b);

            this.WrappingPolygon = buildWrappingPolygon(hl);
        }

        public DropCluster(List<DropCable> dcList)
        {
            int r = 50 + 90 * (Id % 3);
            int g = 50 + 40 * (Id % 5);
            int b = 50 + 25 * (Id / 100 % 7);
            if (Id % 2 == 0)
            {
                int m = r; r = g; g = b; b = m;
            }
            this.brushColor = Color.FromArgb(87, r, g, b);
            // A null or empty list leaves no polygon, so Draw skips this cluster.
            if (dcList == null || dcList.Count == 0)
            {
                this.HomeList = new List<Home>();
                this.WrappingPolygon = null;
            }
            else
            {
                this.HomeList = dcList.Select(x => x.Home_Connected).ToList();
                List<PointF> pl = this.HomeList.Select(x => x.Coords).ToList();
                // Adds each distinct pole along the drop cables, so the polygon covers the cable
                // routes as well as the homes.
                pl.AddRange(dcList.SelectMany(y => y.PolesList).Distinct().Select(z => z.Coords).ToList());
                this.WrappingPolygon = buildWrappingPolygon(pl);
            }
        }

        public void update(List<DropCable> dcList)
        {
            // Null or empty input clears the polygon but leaves HomeList as it was.
            if (dcList == null || dcList.Count == 0) { this.WrappingPolygon = null; return; }

            List<Home> hl = dcList.Select(x => x.Home_Connected).Distinct().ToList();
            // An equal count with no current home missing from the new list counts as unchanged,
            // so the existing polygon is kept without a rebuild.
            if (hl.Count == this.HomeList.Count && !this.HomeList.Except(hl).Any())
                return;
            this.HomeList = hl.ToList();
            List<PointF> pl = this.HomeList.Select(x => x.Coords).ToList();
            pl.AddRange(dcList.SelectMany(y => y.PolesList).Distinct().Select(z => z.Coords).ToList());
            this.WrappingPolygon = buildWrappingPolygon(pl);
        }

        public PointF[] buildWrappingPolygon(List<PointF> vert)
        {
            // Gift-wrapping starts at the leftmost point with direction (0,-1). The caller's list
            // is reordered in place and must hold at least one point.
            vert.Sort((p, q) => Math.Sign(p.X - q.X));
            List<PointF> pl = new List<PointF>();

            PointF P0 = vert[0];
            double vx = 0, vy = -1;
            do
            {
                pl.Add(vert[0]);
                // Puts first the point with the largest cos2v value for position P0 and direction
                // (vx,vy). That point becomes the next vertex, and the new direction is the unit
                // vector towards it.
                vert.Sort((p, q) => Math.Sign(MathX.cos2v(P0, vx, vy, q) - MathX.cos2v(P0, vx, vy, p)));
                double dist = MathX.Distance(vert[0], P0);
                // A chosen point lying on P0, as with a single input point, would give a zero
                // divisor, so wrapping stops with the vertices found so far.
                if (dist < 0.00001) { break; }
                vx = (vert[0].X - P0.X) / dist;
                vy = (vert[0].Y - P0.Y) / dist;
                P0 = vert[0];
            }
            while (!P0.Equals(pl[0]) && pl.Count <= vert.Count);
            // The hull is enlarged edge by edge with OffsetEdges rather than about a centre.
            return OffsetEdges(pl).ToArray();
        }

        public PointF[] buildWrappingPolygon(List<Home> hl)
        {
            List<PointF> vert = new List<PointF>();
            hl.ForEach(x => vert.Add(x.Coords));
            vert.Sort((p, q) => Math.Sign(p.X - q.X));
            List<PointF> pl = new List<PointF>();

            PointF P0 = vert[0];
            double vx = 0, vy = -1;
            do
            {
                pl.Add(vert[0]);
                vert.Sort((p, q) => Math.Sign(MathX.cos2v(P0, vx, vy, q) - MathX.cos2v(P0, vx, vy, p)));
                double dist = MathX.Distance(vert[0], P0);
                if (dist < 0.00001) { break; }
                vx = (vert[0].X - P0.X) / dist;
                vy = (vert[0].Y - P0.Y) / dist;
                P0 = vert[0];
            }
            while (!P0.Equals(pl[0]) && pl.Count <= vert.Count);
            PointF cm = MathX.CentreMass(pl);
            return Scale(cm, pl).ToArray();
        }

        /// <summary>
        /// Shifts each edge 10 units along its perpendicular (vy,-vx)/length and keeps both shifted
        /// endpoints, giving two points per non-zero edge; e.g. edge (0,0) to (10,0) yields (0,-10)
        /// and (10,-10). Zero-length edges are skipped.
        /// </summary>
        public List<PointF> OffsetEdges(List<PointF> pl)
        {
            List<PointF> pll = new List<PointF>();
            for (int i = 0; i < pl.Count; i++)
            {
                // The last vertex pairs with the first, closing the polygon.
                int j = i < pl.Count - 1 ? i + 1 : 0;
                float vx = pl[j].X - pl[i].X;
                float vy = pl[j].Y - pl[i].Y;
                float dist = (float)(Math.Sqrt(vx * vx + vy * vy));
                if (dist < 0.001) { continue; }
                float dbx = 10 * vy / dist;
                float dby = -10 * vx / dist;
                pll.Add(new PointF(pl[i].X + dbx, pl[i].Y + dby));
                pll.Add(new PointF(pl[j].X + dbx, pl[j].Y + dby));
            }
            return pll;
        }

        /// <summary>
        /// Moves each point away from c so that its larger coordinate offset grows by exactly 7
        /// units. For example, offset (10,4) gives ks = 1 + 7/10 = 1.7 and becomes (17,6.8).
        /// </summary>
        public List<PointF> Scale(PointF c, List<PointF> pl)
        {
            return MathX.Scale(c, pl);
        }

        public override void Draw(Graphics gr)
        {
            // Fewer than three vertices enclose no area, so nothing is drawn.
            if (this.WrappingPolygon == null || this.WrappingPolygon.Length < 3) return;
            if (this.Selected)
            {
                this.DrawSelected(gr);
            }
            else
                using (Brush brush = ClusterBrush) gr.FillPolygon(brush, WrappingPolygon);
        }


    }//DropCluster

    /// <summary>
    /// A node at a pole with the homes it serves; Assigned and assignedCluster are set when
    /// Cluster.addNode accepts it.
    /// </summary>
    [Serializable]
    public class Node : NetElement
    {
        // атрибуты:
        public Pole BasePole;
        public int numHomes;
        public int numNodes;
        public List<Node> Nodes;
        public List<CableRun> CableRuns;
        [NonSerialized]
        private Brush nodeBrush = new SolidBrush(Color.FromArgb(120, 80, 255, 80));

        [NonSerialized]
        private Brush nodeBrushSelected = new SolidBrush(Color.FromArgb(120, 80, 80, 255));

        [NonSerialized]
        private Brush nodeBrushAssigned = new SolidBrush(Color.FromArgb(120, 255, 80, 80));

        public List<Home> Homes;
        public Cluster assignedCluster;
        public bool Assigned;

        public Node(Pole p)
        {
            this.BasePole = p;
            this.Homes = new List<Home>();
            this.Nodes = new List<Node>();
            this.CableRuns = new List<CableRun>();
        }

        public override void Draw(Graphics gr)
        {
            // Selected takes precedence over Assigned; both draw a 14-unit circle centred on the
            // pole, otherwise the circle is 10 units.
            if (this.Selected)
                gr.FillEllipse(nodeBrushSelected, this.BasePole.Coords.X - 7, this.BasePole.Coords.Y - 7, 14, 14);
            else if (this.Assigned)
                gr.FillEllipse(nodeBrushAssigned, this.BasePole.Coords.X - 7, this.BasePole.Coords.Y - 7, 14, 14);
            else
                gr.FillEllipse(nodeBrush, this.BasePole.Coords.X - 5, this.BasePole.Coords.Y - 5, 10, 10);
        }
    }

    /// <summary>
    /// A group of nodes and the homes they bring, capped at Params.MaxCluster homes; Nhomes counts
    /// the entries in homeList.
    /// </summary>
    [Serializable]
    public class Cluster : NetElement
    {
        private static Random rnd = new Random();

        // атрибуты:
        public int Nhomes;

        public List<Cluster> clusterList;
        public List<Node> nodeList;
        public List<Home> homeList;
        private Color brushColor;

        public PointF[] WrappingPolygon;

        [NonSerialized]
        public Brush ClusterBrush;

        public Cluster()
        {
            this.nodeList = new List<Node>();
            this.homeList = new List<Home>();
            this.Nhomes = 0;
            int r = 50 + 90 * (Id % 3);
            int g = 50 + 40 * (Id % 5);
            int b = 50 + 25 * (Id / 100 % 7);
            if (Id % 2 == 0)
            {
                int m = r; r = g; g = b; b = m;
            }
            this.brushColor = Color.FromArgb(87, r, g, b);
            this.ClusterBrush = new SolidBrush(brushColor);
        }

        public void addNode(Node n)
        {
            // A node joins only while the cluster is under the cap or when its numHomes is zero;
            // at the cap the loop below stops at the first free home, so no homes are taken.
            if (this.Nhomes < Params.MaxCluster || n.numHomes == 0)
            {
                this.nodeList.Add(n);
                n.Assigned = true;
                n.assignedCluster = this;
            }

            List<Home> nhl = n.Homes.ToList();
            // Once at least one node is present, including n if it was just added, homes are
            // ordered nearest first to the nodes' centre, so the cap keeps the closest ones.
            if (this.nodeList.Count > 0)
            {
                PointF clCM = this.CentreMass();
                nhl.Sort((x, y) => Math.Sign(MathX.Distance(x.Coords, clCM) - MathX.Distance(y.Coords, clCM)));
            }

            // Homes that already belong to a cluster are skipped. For example, with MaxCluster 16,
            // Nhomes 14 and five free homes, the node joins but only its two nearest homes are
            // taken, which brings Nhomes to 16.
            foreach (Home h in nhl)
            {
                if (h.cluster != null) continue;
                if (this.Nhomes >= Params.MaxCluster) break;
                h.cluster = this;
                h.Selected = true;
                this.homeList.Add(h);
                this.Nhomes++;
            }
        }

        public override void Draw(Graphics gr)
        {
            // The polygon is rebuilt from the current homes and nodes on every draw; before any
            // home is added it stays null and nothing is drawn.
            this.buildWrappingPolygon();
            if (this.WrappingPolygon == null) return;
            using (Pen pen = new Pen(this.brushColor)) gr.DrawPolygon(pen, WrappingPolygon);
            gr.FillPolygon(ClusterBrush, WrappingPolygon);
        }

        public void buildWrappingPolygon()
        {
            if (this.homeList == null || this.homeList.Count == 0) return;
            List<PointF> vert = new List<PointF>();
            this.homeList.ForEach(x => vert.Add(x.Coords));
            // Each home and node pole adds itself plus points 3.5 below and at (±3,-1.7), a small
            // triangle that gives the hull a margin around single points.
            this.homeList.ForEach(x => vert.Add(new PointF(x.Coords.X, x.Coords.Y + 3.5f)));
            this.homeList.ForEach(x => vert.Add(new PointF(x.Coords.X - 3.0f, x.Coords.Y - 1.7f)));
            this.homeList.ForEach(x => vert.Add(new PointF(x.Coords.X + 3.0f, x.Coords.Y - 1.7f)));

            this.nodeList.ForEach(x => vert.Add(x.BasePole.Coords));
            this.nodeList.ForEach(x => vert.Add(new PointF(x.BasePole.Coords.X, x.BasePole.Coords.Y + 3.5f)));
            this.nodeList.ForEach(x => vert.Add(new PointF(x.BasePole.Coords.X - 3.0f, x.BasePole.Coords.Y - 1.7f)));
            this.nodeList.ForEach(x => vert.Add(new PointF(x.BasePole.Coords.X + 3.0f, x.BasePole.Coords.Y - 1.7f)));

            PointF cm = MathX.CentreMass(vert);
            vert = MathX.Scale(cm, vert);

            vert = vert.OrderBy(x => x.X).ToList();
            List<PointF> pl = new List<PointF>();

            PointF P0 = vert[0];
            double vx = 0, vy = -1;
            do
            {
                pl.Add(vert[0]);
                // Same gift-wrapping as DropCluster; ordering by the negated cos2v puts the
                // largest value first, and OrderBy keeps ties in their previous order.
                vert = vert.OrderBy(x => -MathX.cos2v(P0, vx, vy, x)).ToList();
                vx = (vert[0].X - P0.X) / MathX.Distance(vert[0], P0);
                vy = (vert[0].Y - P0.Y) / MathX.Distance(vert[0], P0);
                P0 = vert[0];
            }
            while (!P0.Equals(pl[0]) && pl.Count <= vert.Count);

            this.WrappingPolygon = pl.ToArray();
        }

        public PointF CentreMass()
        {
            PointF p = new PointF();
            // No nodes gives (0,0); otherwise the plain average of the node pole coordinates, e.g.
            // (0,0) and (10,4) give (5,2).
            if (this.nodeList.Count == 0) return p;
            p = this.nodeList[0].BasePole.Coords;
            for (int i = 1; i < this.nodeList.Count; i++)
            {
                p.X += this.nodeList[i].BasePole.Coords.X;
                p.Y += this.nodeList[i].BasePole.Coords.Y;
            }
            p.X = p.X / this.nodeList.Count;
            p.Y = p.Y / this.nodeList.Count;
            return p;
        }


    } //Cluster
}
