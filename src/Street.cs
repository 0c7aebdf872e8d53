/*
 * Draws a street as a wide translucent orange polyline, with its name as an outlined text path
 * laid along the longest segment. The constructor and StreetPathsRedefine build the same two
 * GraphicsPath objects. Both paths are NonSerialized, so after deserialization they are null until
 * StreetPathsRedefine rebuilds them from StreetWayPoints and StreetName.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GartaRex
{
    [Serializable]
    class Street: GeoElement
    {
        string StreetName;
        public PointF[] StreetWayPoints;
        [NonSerialized]
        GraphicsPath StreetPath;
        [NonSerialized]
        GraphicsPath StreetNamePath;
        /// <summary>
        /// Orange at alpha 82 of 255, so the 3-unit-wide street line is partly transparent.
        /// </summary>
        static Color brushColor =  Color.FromArgb(82, Color.FromArgb(255, 178, 71));
        static Brush StreetPathBrush = new SolidBrush(brushColor);
        static Pen StreetPathPen = new Pen(StreetPathBrush, 3);
        static Pen StreetNamePen = new Pen(Color.DarkOrange, 0.51f);        
        public Street(string name, PointF[] pts)
        {
            StreetName = (string)name.Clone();
            // The points are copied, so later edits to the caller's array do not move the street.
            StreetWayPoints = (PointF[])pts.Clone();
            StreetPath = new GraphicsPath();
            StreetPath.AddLines(pts);

            double maxLength = 0;
            PointF BeginNamePoint = new PointF();
            float angle = 0;
            // Finds the longest segment and starts the label one third along it. For
            // (0,0)-(30,0)-(30,10) the first segment wins, giving start (10,0) and angle 0. With
            // fewer than two points the loop does nothing, and the label sits at (0,0) unrotated.
            for (int i = 0; i < pts.Length - 1; i++)
            {
                double dx = pts[i + 1].X - pts[i].X, dy = pts[i + 1].Y - pts[i].Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length > maxLength)
                {
                    maxLength = length;
                    BeginNamePoint.X = pts[i].X + (float)(dx / 3);
                    BeginNamePoint.Y = pts[i].Y + (float)(dy / 3);
                    // Atan of dy/dx stays within -90 to 90 degrees, so the text runs toward larger
                    // X whichever way the segment was traced. A dx of 0 gives an infinite ratio
                    // and a right-angle turn.
                    angle = (float)(Math.Atan(dy / dx)*180/Math.PI);
                }                
            }

            FontFamily fontFamily = new FontFamily("Arial");
            int fontStyle = (int)FontStyle.Italic;
            int emSize = 5;
            StringFormat strFormat = StringFormat.GenericDefault;
            StreetNamePath = new GraphicsPath();
            StreetNamePath.AddString(name, fontFamily, fontStyle, emSize, new PointF(0, 0), strFormat);
            // Mirrors the glyph outlines in Y and moves their origin to BeginNamePoint. The
            // rotation that follows turns them about that same point.
            Matrix pathMatrix = new Matrix(1, 0, 0, -1, BeginNamePoint.X, BeginNamePoint.Y);
            StreetNamePath.Transform(pathMatrix);
            Matrix rotateMatrix = new Matrix(1, 0, 0, 1, 0, 0);
            rotateMatrix.RotateAt(angle, BeginNamePoint);
            StreetNamePath.Transform(rotateMatrix);
            fontFamily.Dispose(); strFormat.Dispose(); pathMatrix.Dispose(); rotateMatrix.Dispose();
        }
        public void StreetPathsRedefine()
        {
            StreetPath?.Dispose(); StreetNamePath?.Dispose();
            StreetPath = new GraphicsPath();
            StreetPath.AddLines(StreetWayPoints);

            double maxLength = 0;
            PointF BeginNamePoint = new PointF();
            float angle = 0;
            for (int i = 0; i < StreetWayPoints.Length - 1; i++)
            {
                double dx = StreetWayPoints[i + 1].X - StreetWayPoints[i].X, dy = StreetWayPoints[i + 1].Y - StreetWayPoints[i].Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length > maxLength)
                {
                    maxLength = length;
                    BeginNamePoint.X = StreetWayPoints[i].X + (float)(dx / 3);
                    BeginNamePoint.Y = StreetWayPoints[i].Y + (float)(dy / 3);
                    angle = (float)(Math.Atan(dy / dx) * 180 / Math.PI);
                }
            }

            FontFamily fontFamily = new FontFamily("Arial");
            int fontStyle = (int)FontStyle.Italic;
            int emSize = 5;
            StringFormat strFormat = StringFormat.GenericDefault;
            StreetNamePath = new GraphicsPath();
            StreetNamePath.AddString(StreetName, fontFamily, fontStyle, emSize, new PointF(0, 0), strFormat);
            Matrix pathMatrix = new Matrix(1, 0, 0, -1, BeginNamePoint.X, BeginNamePoint.Y);
            StreetNamePath.Transform(pathMatrix);
            Matrix rotateMatrix = new Matrix(1, 0, 0, 1, 0, 0);
            rotateMatrix.RotateAt(angle, BeginNamePoint);
            StreetNamePath.Transform(rotateMatrix);
            fontFamily.Dispose(); strFormat.Dispose(); pathMatrix.Dispose(); rotateMatrix.Dispose();
        }
        public override void Draw(Graphics gr)
        {
            if (Selected)
                DrawSelected(gr);
            else
            {
                gr.DrawPath(StreetPathPen, StreetPath);
                gr.DrawPath(StreetNamePen, StreetNamePath);
            }
        }
    }
}
