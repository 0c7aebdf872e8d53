/*
 * Marks a crossing as a small black X centred on Coords, two diagonals reaching 2 units each way.
 * DrawSelected draws exactly the same strokes, so a selected cross looks unchanged.
 */
using System;
using System.Drawing;

namespace GartaRex
{
    [Serializable]
    public class Cross: GeoElement
    {
        public Cross(PointF p) {
            Coords = p;
        }
        public override void Draw(Graphics gr)
        {
            if (Selected)
                DrawSelected(gr);                
            else
            {
                gr.DrawLine(Pens.Black, Coords.X - 2, Coords.Y + 2, Coords.X + 2, Coords.Y - 2);
                gr.DrawLine(Pens.Black, Coords.X - 2, Coords.Y - 2, Coords.X + 2, Coords.Y + 2);
            }
        }
        public override void DrawSelected(Graphics gr)
        {
            gr.DrawLine(Pens.Black, Coords.X - 2, Coords.Y + 2, Coords.X + 2, Coords.Y - 2);
            gr.DrawLine(Pens.Black, Coords.X - 2, Coords.Y - 2, Coords.X + 2, Coords.Y + 2);
        }
    }
}
