/*
 * A distribution closure on a pole with a port count and a type index into the parallel Types and
 * Brackets lists. Drawing places a 6x6 square beside BasePole and stores its corner for CheckPos.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using System.Xml.Linq;

namespace GartaRex
{
    [Serializable]
    public class DistrNode : NetElement
    {
        public int NumberOfPorts;
        public Pole BasePole;
        private float xplot;
        private float yplot;
        public int type;
        public static List<string> Types = new List<string> { "FODC-24-4-SA24", "МТОК-Г3-1", "МТОК-Л7-2", "МТОК-Л7-3" };
        public static List<string> Brackets = new List<string> { "КМ-Т3", "УПМК", "УПМК", "УПМК" };
        public static int DefaultType = 3;

        public DistrNode(Pole pole, int nports)
        {
            BasePole = pole;
            NumberOfPorts = nports;
            type = DefaultType;
        }
        /// <summary>
        /// Hit test within radius 4 of the centre of the 6x6 square; it needs a prior draw to set
        /// xplot and yplot.
        /// </summary>
        public bool CheckPos(PointF p)
        {
            return (Math.Sqrt((p.X - (xplot + 3)) * (p.X - (xplot + 3)) + (p.Y - (yplot + 3)) * (p.Y - (yplot + 3))) < 4);
        }
        /// <summary>
        /// NextSlot runs first. The corner is X + 4*iS - 3, so iS 1 gives X + 1; the selected form
        /// adds a black outline.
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
                xplot = BasePole.Coords.X + BasePole.iS * 1 + (BasePole.iS - 1) * 3;
                yplot = BasePole.Coords.Y + BasePole.jS * 1 + (BasePole.jS - 1) * 3;
                gr.FillRectangle(Brushes.DimGray, xplot, yplot, 6, 6);
            }
        }
        public override void DrawSelected(Graphics gr)
        {
            xplot = BasePole.Coords.X + BasePole.iS * 1 + (BasePole.iS - 1) * 3;
            yplot = BasePole.Coords.Y + BasePole.jS * 1 + (BasePole.jS - 1) * 3;
            gr.FillRectangle(Brushes.SlateGray, xplot, yplot, 6, 6);
            gr.DrawRectangle(Pens.Black, xplot, yplot, 6, 6);
        }
    }
}
