/*
 * A splitter closure mounted on a pole, holding the drop cables that leave it. Update refreshes
 * its DropCluster and, when Splitters is empty, derives the splitter list, type and feed-fibre
 * count from the descr text. Draw places a 4x4 square beside BasePole and remembers its corner in
 * xplot and yplot, which CheckPos then hit-tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Drawing;

using System.Xml.Linq;

namespace GartaRex
{
    [Serializable]
    public class DropNode : NetElement
    {
        /// <summary>
        /// Types, Brackets and NumberOfPorts are parallel lists indexed by type; the port counts
        /// are 8, 8, 16 and 24.
        /// </summary>
        public static List<string> Types = new List<string> {"МКО-П1-00-SA","МТОК-С7", "FODC-16-4-SA16", "FODC-24-4-SA24" };
        public static List<string> Brackets = new List<string> { "КМ-Т2", "УПМК", "КМ-Т3", "КМ-Т3" };
        public static List<int> NumberOfPorts = new List<int> { 8, 8, 16, 24 };
        public static int DefaultType = 0;
        public static int DefaultNumberOfPorts = 0;
        public int type = DefaultType;

        public Pole BasePole;
        /// <summary>
        /// Set only by Draw or DrawSelected, so CheckPos gives meaningful results only after a
        /// draw.
        /// </summary>
        private float xplot;
        private float yplot;
        public List<DropCable> DropCables = new List<DropCable>();
        public DropCluster dropCluster ;
        public int NumberOfHomes;
        public int NumberOfSubs;
        /// <summary>
        /// Port count of each splitter, for example 8, 8 for two 8-way splitters.
        /// </summary>
        public List<int> Splitters = new List<int>();
        public int NumberOfFeedFibers;

        private static System.Drawing.Drawing2D.HatchBrush SelDropNodeBrush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DarkDownwardDiagonal, Color.Black, Color.FromArgb(100, 100, 100));


        public DropNode(Pole pole)
        {
            BasePole = pole;
            type = DefaultType;
            dropCluster = new DropCluster(DropCables);
        }
        /// <summary>
        /// Hit test within radius 3 of the centre of the 4x4 square.
        /// </summary>
        public bool CheckPos(PointF p)
        {
            return (Math.Sqrt((p.X - (xplot+2)) * (p.X - (xplot+2)) + (p.Y - (yplot+2)) * (p.Y - (yplot+2))) < 3);
        }
        /// <summary>
        /// descr must be non-null, since Regex.Match throws on null input. A null Splitters list
        /// skips the whole derivation, and a non-empty one is left as is.
        /// </summary>
        public void Update()
        {
            if (dropCluster == null) dropCluster = new DropCluster(DropCables);
            else dropCluster.update(DropCables);
            if (Splitters != null && !Splitters.Any())
            {
                Splitters = new List<int>();
                // For example, descr "... [S8/8]" gives bracket "[S8/8]", then "S8/8]"; dropping
                // the first and last characters and splitting on '/' yields 8 and 8.
                System.Text.RegularExpressions.Match m = Regex.Match(descr, @"\[.+\]");
                if (m.Success) m = Regex.Match(m.Value.ToUpper(), @"S[1-9/ ]+[^0-9/]");
                if (m.Success)
                {
                    string[] ses = m.Value.Substring(1, m.Value.Length - 2).Split('/');
                    foreach (string s in ses)
                    {
                        int i;
                        if (int.TryParse(s.Trim(), out i)) Splitters.Add(i);
                    }
                }
                // Each marker is checked in both the Cyrillic and the Latin spelling of M. A
                // parsed list is kept; otherwise one 8-way splitter is added per feed fibre.
                if (descr.IndexOf("М8", StringComparison.CurrentCultureIgnoreCase) >= 0 || descr.IndexOf("M8", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    type = 0;
                    if (Splitters == null || Splitters.Count == 0) Splitters = new List<int> { 8 };
                    NumberOfFeedFibers = 1;
                }
                else if (descr.IndexOf("М16", StringComparison.CurrentCultureIgnoreCase) >= 0 || descr.IndexOf("M16", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    type = 2;
                    if (Splitters == null || Splitters.Count == 0) Splitters = new List<int> { 8, 8 };
                    NumberOfFeedFibers = 2;
                }
                else if (descr.IndexOf("М24", StringComparison.CurrentCultureIgnoreCase) >= 0 || descr.IndexOf("M24", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    type = 3;
                    if (Splitters == null || Splitters.Count == 0) Splitters = new List<int> { 8, 8, 8 };
                    NumberOfFeedFibers = 3;
                }
                else
                {
                    // Any parsed splitters are discarded here, and one 8-way splitter is added per
                    // 8 ports of the current type. For example, type 2 gives 8, 8 and adds 2 to
                    // NumberOfFeedFibers.
                    Splitters = new List<int>();
                    for (int i = 0; i < NumberOfPorts[type] / 8; i++)
                    {
                        Splitters.Add(8);
                        NumberOfFeedFibers++;
                    }
                }
            }
        }
        /// <summary>
        /// NextSlot runs before every draw, selected or not. The square's corner is X + 3*iS - 2,
        /// so iS 1 gives X + 1.
        /// </summary>
        public override void Draw(Graphics gr)
        {
            BasePole.NextSlot();
            if (Selected)
            {
                DrawSelected(gr);
            }
            else
            {
                xplot = BasePole.Coords.X + BasePole.iS * 1 + (BasePole.iS - 1) * 2;
                yplot = BasePole.Coords.Y + BasePole.jS * 1 + (BasePole.jS - 1) * 2;
                gr.FillRectangle(Brushes.Black, xplot, yplot, 4, 4);
            }
        }
        /// <summary>
        /// Reads iS and jS without calling NextSlot itself; Draw calls it first.
        /// </summary>
        public override void DrawSelected(Graphics gr)
        {
            xplot = BasePole.Coords.X + BasePole.iS * 1 + (BasePole.iS - 1) * 2;
            yplot = BasePole.Coords.Y + BasePole.jS * 1 + (BasePole.jS - 1) * 2;
            gr.FillRectangle(SelDropNodeBrush, xplot, yplot, 4, 4);
        }
    }
}
