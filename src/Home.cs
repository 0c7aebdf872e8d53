/*
 * Models a building with an outline polygon, an apartment count shown as a picture of digits, and
 * point-in-polygon tests. Each constructor sets Coords first and then derives SymbolPlan, a 4 by 4
 * square around Coords, and the digit image. Both therefore show the values as they were at
 * construction. Draw outlines FloorPlan and stretches the digit image into SymbolPlan, and
 * selection adds a solid fill. PointInside tests a point against the home's own outline, while
 * Inside tests the home's Coords against an outside contour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GartaRex.Properties;

namespace GartaRex
{
    [Serializable]
    public class Home: GeoElement
    {
        public int NumberOfAppartments;
        public int NumberOfSubscribers;
        public string Address;
        public PointF [] FloorPlan;
        public PointF ConnectionPoint;
        public bool FloorPlanEnable = false;
        public bool Connected = false;
        public bool multyDwell = false;
        public int NumberOfDrops;
        private Font DrawFont = new Font(FontFamily.GenericSansSerif, 1.8f);
        public RectangleF SymbolPlan;
        public Cluster cluster;
        private string NumberOfAppartmentsString;
        private Image NumberOfAppartmentsImage;
        /// <summary>
        /// Default house outline: the first three points form a peak at Y+3 beyond the square's Y+2
        /// side, then the polygon walks back and around a 4 by 4 square centred on Coords.
        /// </summary>
        public Home(float x, float y)
        {
            NumberOfAppartments = 1;
            NumberOfSubscribers = 1;
            Address = "";
            NumberOfDrops = 1;
            Coords = new PointF(x, y);            
            SymbolPlan = new RectangleF(Coords.X - 2, Coords.Y - 2, 4, 4);
            NumberOfAppartmentsString = NumberOfAppartments.ToString();
            NumberOfAppartmentsImage = DefImage();
            FloorPlanEnable = true;
            FloorPlan = new PointF[] {
                new PointF(Coords.X - 2, Coords.Y + 2),
                new PointF(Coords.X, Coords.Y + 3),
                new PointF(Coords.X + 2, Coords.Y + 2),
                new PointF(Coords.X - 2, Coords.Y + 2),
                new PointF(Coords.X - 2, Coords.Y - 2),
                new PointF(Coords.X + 2, Coords.Y - 2),
                new PointF(Coords.X + 2, Coords.Y + 2)
            };
        }
        public Home(float x, float y, int napt)
        {
            NumberOfAppartments = napt;
            NumberOfSubscribers = napt;
            Address = "";
            // Integer form of the ceiling of napt / 16: napt 16 gives 15/16+1 = 1, and napt 17
            // gives 16/16+1 = 2. napt 0 also gives 1, because C# division truncates -1/16 to 0.
            NumberOfDrops = (napt - 1) / 16 + 1;
            Coords = new PointF(x, y);            
            SymbolPlan = new RectangleF(Coords.X - 2, Coords.Y - 2, 4, 4);
            NumberOfAppartmentsString = NumberOfAppartments.ToString();
            NumberOfAppartmentsImage = DefImage();
            FloorPlanEnable = true;
            // Same shape, with the peak's lower corners 0.05 out past the square and the square's
            // edge at Y+1.8 instead of Y+2.
            FloorPlan = new PointF[] {
                new PointF(Coords.X - 2.05f, Coords.Y + 1.8f),
                new PointF(Coords.X, Coords.Y + 3),
                new PointF(Coords.X + 2.05f, Coords.Y + 1.8f),
                new PointF(Coords.X + 2, Coords.Y + 1.8f),
                new PointF(Coords.X + 2, Coords.Y - 2),
                new PointF(Coords.X - 2, Coords.Y - 2),
                new PointF(Coords.X - 2, Coords.Y + 1.8f)
            };
        }
        public Home(string addr_street, string addr_num, PointF [] pts)
        {
            // A null or empty array throws before any field is set.
            if (pts == null || pts.Length < 1) throw new System.Exception("Can't create home without coordinates");
            // Several points are kept by reference as the traced outline, and Coords becomes their
            // vertex average: the square (0,0), (4,0), (4,4), (0,4) gives (2,2). A repeated
            // closing point counts twice in that average.
            if (pts.Length > 1)
            {
                FloorPlanEnable = true; FloorPlan = pts;
                float cx = 0, cy = 0;
                int n = FloorPlan.Length;
                foreach (PointF p in FloorPlan)
                {
                    cx += p.X / n; cy += p.Y / n;
                }
                Coords = new PointF(cx, cy);
            }
            else
            {
                // A single point only places the home: it gets the default outline, and
                // FloorPlanEnable stays false.
                Coords = new PointF(pts[0].X, pts[0].Y);
                FloorPlan = new PointF[] {
                    new PointF(Coords.X - 2, Coords.Y + 2),
                    new PointF(Coords.X, Coords.Y + 3),
                    new PointF(Coords.X + 2, Coords.Y + 2),
                    new PointF(Coords.X - 2, Coords.Y + 2),
                    new PointF(Coords.X - 2, Coords.Y - 2),
                    new PointF(Coords.X + 2, Coords.Y - 2),
                    new PointF(Coords.X + 2, Coords.Y + 2)
                };
            }
            NumberOfAppartments = 1;
            NumberOfSubscribers = 1;
            NumberOfDrops = 1;
            Address = addr_street + ", " + addr_num;
            name = addr_street + "," + addr_num;
            SymbolPlan = new RectangleF(Coords.X - 2, Coords.Y - 2, 4, 4);
            NumberOfAppartmentsString = NumberOfAppartments.ToString();
            NumberOfAppartmentsImage = DefImage();
            
        }

        /// <summary>
        /// Moves the home and replaces FloorPlan with the default outline around the new point,
        /// discarding any traced outline. GeoElemCoords is left as it was; SetGeoCoords sets it
        /// separately.
        /// </summary>
        public void SetCoords(float x, float y)
        {
            Coords = new PointF(x, y);
            SymbolPlan = new RectangleF(Coords.X - 2, Coords.Y - 2, 4, 4);
            FloorPlan = new PointF[] {
                new PointF(Coords.X - 2.05f, Coords.Y + 1.8f),
                new PointF(Coords.X, Coords.Y + 3),
                new PointF(Coords.X + 2.05f, Coords.Y + 1.8f),
                new PointF(Coords.X + 2, Coords.Y + 1.8f),
                new PointF(Coords.X + 2, Coords.Y - 2),
                new PointF(Coords.X - 2, Coords.Y - 2),
                new PointF(Coords.X - 2, Coords.Y + 1.8f)
            };
        }
        public void SetGeoCoords(double xlon, double ylat)
        {
            GeoElemCoords = new global::GartaRex.PointD(xlon, ylat);
        }
        /// <summary>
        /// Paints the count's digits onto a 70 by 56 bitmap: one digit sits at x 22, and two digits
        /// sit at x 8 and x 37, so 7 draws alone and 24 draws 2 then 4. DigitImage returns null for
        /// anything but 0 to 9, so the count shown is held within 0 to 99.
        /// </summary>
        private Image DefImage()
        {
            Image img = new Bitmap(70, 56);
            Graphics gd = Graphics.FromImage(img);
            int n = Math.Min(Math.Max(NumberOfAppartments, 0), 99);
            Image img0 = DigitImage(n % 10);
            if(n / 10 == 0) gd.DrawImage(img0, new Point(22, 7));
            else
            {
                Image img1 = DigitImage(n / 10);
                gd.DrawImage(img1, new Point(8, 7));
                gd.DrawImage(img0, new Point(37, 7));
            }
            gd.Dispose();
            return img;
        }
        private Image DigitImage(int d)
        {
            switch(d)
            {
                case 0: return Resources._0;
                case 1: return Resources._1;
                case 2: return Resources._2;
                case 3: return Resources._3;
                case 4: return Resources._4;
                case 5: return Resources._5;
                case 6: return Resources._6;
                case 7: return Resources._7;
                case 8: return Resources._8;
                case 9: return Resources._9;
            }
            return null;
        }
        public override void Draw(Graphics gr)
        {
            if (Selected)
                DrawSelected(gr);
            else
            {
                gr.DrawPolygon(Pens.SaddleBrown, FloorPlan);
                gr.DrawImage(NumberOfAppartmentsImage, SymbolPlan);    
                
            }
        }
        public override void DrawSelected(Graphics gr)
        {
            gr.DrawPolygon(Pens.SaddleBrown, FloorPlan);
            // Fills the outline with the static SelectedBrush shared by every home, in the same
            // colour as the outline pen.
            gr.FillPolygon(SelectedBrush, FloorPlan);
            gr.DrawImage(NumberOfAppartmentsImage, SymbolPlan);
        }
        /// <summary>
        /// Even-odd ray test: counts the edges of FloorPlan that cross the horizontal ray from p
        /// toward larger X, and an odd count means inside. The modulo index closes the polygon with
        /// the edge from the last vertex back to the first.
        /// </summary>
        public bool PointInside(PointF p)
        {
            int CrossCount = 0; //colichestvo peresechenji
            for (int i = 0; i < FloorPlan.Length; i++)
            {   //проверка точки на нахождение в полигоне
                //проверяем пересечение со всеми рёбрами полигона лучом
                int n = (i + 1) % FloorPlan.Length; //номер вершины полигона для ребра
                //проверка пересечения с ребром
                float _x_i = FloorPlan[i].X - p.X;
                float _x_n = FloorPlan[n].X - p.X;
                float _y_i = FloorPlan[i].Y - p.Y;
                float _y_n = FloorPlan[n].Y - p.Y;
                // On an edge that straddles p's line, the crossing lies at X offset prec / (_y_n -
                // _y_i). That denominator has the sign of _y_n, so prec * _y_n > 0 means the
                // crossing is to the right of p.
                double prec = _x_i * _y_n - _y_i * _x_n;
                if (_y_i * _y_n < 0)    //пересек. со сторонами нет если обе вершины сверху/снизу
                {
                    if (prec * _y_n > 0) CrossCount++; //Если это не так, то в какой-то момент луч пересек сторону.
                }
            }
            // Example: for the square (0,0), (4,0), (4,4), (0,4) and p = (2,2), only the edge at X
            // = 4 crosses to the right, which gives 1 and inside.
            if (CrossCount % 2 > 0) return true;
            else return false;
        }
        /// <summary>
        /// Same crossing test, applied to this home's Coords against an outside contour. Edges join
        /// consecutive list entries only, with no wrap to the start, so a closed contour must end
        /// by repeating its first point.
        /// </summary>
        public bool Inside(List<PointF> contour)
        {
            //проверка на нахождение точки этого элемента внутри контура
            //количество пересечений со сторонами контура
            int CrossCount = 0;
            for (int i = 0; i < contour.Count - 1; i++)
            {   //проверяем на пересечение с каждым ребром 
                int n = (i + 1); //номер вершины полигона для ребра
                //проверка пересечения с ребром
                double _x_i = contour[i].X - Coords.X;
                double _x_n = contour[n].X - Coords.X;
                double _y_i = contour[i].Y - Coords.Y;
                double _y_n = contour[n].Y - Coords.Y;
                double prec = _x_i * _y_n - _y_i * _x_n;
                if (_y_i * _y_n < 0)    //проверка пересечения с линией - луч строго из точки в -inf - слева направо
                {
                    if (prec * _y_n > 0) CrossCount++; //Если это не так, то в какой-то момент луч пересек сторону.
                }
            }
            if (CrossCount % 2 > 0) return true;
            else return false;
        }
        static Brush SelectedBrush = new SolidBrush(Color.SaddleBrown);
    }
}
