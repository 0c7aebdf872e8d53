/*
 * A pole drawn as a 3 by 3 square centred on Coords, or as a circle of that size when type is
 * "столб", in a lighter gray when selected. NextSlot deals out four attachment sides in turn, and
 * every Draw or DrawSelected restarts that turn at the first slot.
 */
using System;
using System.Drawing;

namespace GartaRex
{
    [Serializable]
    public class Pole:GeoElement
    {
        private int FreeSlot = 0;
        /// <summary>
        /// Paired by index, iSlot and jSlot give the sign offsets (-1,1), (1,1), (1,-1) and
        /// (-1,-1), one per quadrant around the pole.
        /// </summary>
        private int[] iSlot = new int[] { -1, 1, 1, -1 };
        private int[] jSlot = new int[] { 1, 1, -1, -1 };
        public int iS = -1;
        public int jS = 1;
        public float Height;
        public bool OnTrace;
        public Pole(float x, float y) {
            Height = 0;
            OnTrace = false;
            Coords = new PointF(x, y);
            type = "опора";
            name = "";
            descr = "";
        }
        public string type;
        //проверка при изменении массива опор из списка
        public void Update()
        {
            iSlot = new int[] { -1, 1, 1, -1 };
            jSlot = new int[] { 1, 1, -1, -1 };
            FreeSlot = 0; iS = -1; jS = 1;
            if (descr == null) descr = "";
        }

        /// <summary>
        /// Copies the current slot's signs into iS and jS and returns that slot's index, then
        /// advances modulo 4, so a fifth call returns 0 again.
        /// </summary>
        public int NextSlot()
        {
            iS = iSlot[FreeSlot];
            jS = jSlot[FreeSlot];
            int FreeSlotPrev = FreeSlot;
            FreeSlot = (FreeSlot + 1) % 4;
            return FreeSlotPrev;
        }
        public override void Draw(Graphics gr)
        {
            FreeSlot = 0;
            if (Selected)
                DrawSelected(gr);
            else if(type != "столб")
                gr.FillRectangle(Brushes.DarkSlateGray, Coords.X - 1.5f, Coords.Y - 1.5f, 3, 3);
            else
                gr.FillEllipse(Brushes.DarkSlateGray, Coords.X - 1.5f, Coords.Y - 1.5f, 3, 3);
        }
        public override void DrawSelected(Graphics gr)
        {
            FreeSlot = 0;
            if (type != "столб")
                gr.FillRectangle(Brushes.LightSlateGray, Coords.X - 1.5f, Coords.Y - 1.5f, 3, 3);
            else
                gr.FillEllipse(Brushes.LightSlateGray, Coords.X - 1.5f, Coords.Y - 1.5f, 3, 3);
        }
    }
}
