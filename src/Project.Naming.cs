/*
 * Imports survey data from text files into shared local plane coordinates, then names the network
 * and merges its messenger spans, keeps a coordinate archive of connected homes against a limit,
 * and runs clustering to build drop networks. Every import moves the same state: the first import
 * fixes the origin (XShift, YShift). Each import widens the zone bounds (XminD..YmaxD and their
 * float copies) and resets the view window to the whole zone. setNames must run after the network
 * is built. It numbers nodes first, because the names of feeders, distribution cables, drop nodes
 * and drop cables are built from those numbers, and it rebuilds the messenger segments each time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Drawing;
using System.Windows.Forms;

namespace GartaRex
{
    public partial class Project
    {
        /// <summary>
        /// Reads a polyline file and returns each polyline as a list of points, shifted to the
        /// project origin. Returns null if the dialog is cancelled or the points spread too far.
        /// Each line holds latitude and then longitude, separated by spaces. GeoPr projects them to
        /// plane X and Y.
        /// </summary>
        public List<List<PointF>> ImportSetOfGeoPolylines(string Title)
        {
            StreamReader stream;
            // The reader is opened inside the dialog's using block but outlives it, and is closed
            // after reading. A cancelled dialog returns before any project state changes.
            using (var fileDialog = new OpenFileDialog())
            {
                fileDialog.InitialDirectory = Environment.CurrentDirectory;
                fileDialog.Title = Title;
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    var fileName = fileDialog.FileName;
                    stream = new StreamReader(fileName);
                }
                else
                {
                    return null;
                }
            }

            // считывание координат вершин
            double minX = Params.INFINITY;
            double maxX = -Params.INFINITY;
            double minY = Params.INFINITY;
            double maxY = -Params.INFINITY;
            // A line that starts with '-' ends the current polyline: it is stored and a new one
            // begins. Only separator-terminated polylines reach the result.
            List<List<PointD>> segments = new List<List<PointD>>();
            List<PointD> sg = new List<PointD>();

            GeoPr.Init(GeoRef);
            string line;
            // A blank line ends reading, since splitting it gives no words. A line with fewer than
            // two numbers makes the parse throw, and the reader is still closed.
            using (stream)
            while ((line = stream.ReadLine()) != null)
            {
                // перноса строк не предусмотрено
                if (line.Length > 0 && line[0] == '-')
                {
                    segments.Add(sg);
                    sg = new List<PointD>();
                    continue;
                }

                string[] words = line.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Count() <= 0) break;

                // Longitude is the second word and latitude the first, so X comes from words[1]
                // and Y from words[0].
                double x = GeoPr.lonToX(double.Parse(words[1], CultureInfo.InvariantCulture));
                double y = GeoPr.latToY(double.Parse(words[0], CultureInfo.InvariantCulture));
                sg.Add(new PointD(x, y));

                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
            }       // end of reading coordinates

            // новые значения границ региона

            // локальное начальное смещение
            float Xmin1 = (float)Math.Min(XminD, minX - XShift);
            // This is a trial zone that combines the existing bounds with the new points in local
            // coordinates. It is used only for the size check, so a rejected file leaves the
            // bounds untouched.
            float Xmax1 = (float)Math.Max(XmaxD, maxX - XShift);
            float Ymin1 = (float)Math.Min(YminD, minY - YShift);
            float Ymax1 = (float)Math.Max(YmaxD, maxY - YShift);

            // анализ разброса координат (g.kv1488). Каждый городской геопроект привязан отдельно
            int sizeEstimate = (int) MathX.Distance(new PointF(Xmin1, Ymin1), new PointF(Xmax1, Ymax1)) / 1000;   // km (сверхгрубая оценка)
            // The diagonal of the trial zone, taken as whole kilometres (integer division of the
            // distance by 1000), must not exceed 10. For example, a diagonal of 10999 gives 10 and
            // passes, while 11000 gives 11 and rejects the file.
            if (sizeEstimate > 10)   // допустим размер зоны 10 км
            {
                logPrint("?Ошибка импорта.  Большой разброс координат ", sizeEstimate.ToString() + "км");
                return null;
            }



            // The bounds have not been set yet (the maximum is not above the minimum), so this
            // import fixes the origin at its own lowest corner. For example, X from 1000 to 1500
            // gives XShift=1000, XminD=0 and XmaxD=500.
            if (XmaxD <= XminD)
            {   // первый вызов 
                XShift = minX;
                YShift = minY;

                XminD = 0;
                XmaxD = maxX - XShift;
                YminD = 0;
                YmaxD = maxY - YShift;
            }
            else
            {   // последующие
                // Later imports only widen the bounds relative to the fixed origin. Continuing the
                // example, a file with minX=900 makes XminD=-100 and leaves XShift at 1000.
                XminD = Math.Min(XminD, minX - XShift);
                YminD = Math.Min(YminD, minY - YShift);
                XmaxD = Math.Max(XmaxD, maxX - XShift);
                YmaxD = Math.Max(YmaxD, maxY - YShift);
            }
            Xmin = (float)XminD;
            Ymin = (float)YminD;
            Xmax = (float)XmaxD;
            Ymax = (float)YmaxD;
            // The float copies and ZoneArea mirror the double bounds. Nothing updates them
            // separately.
            ZoneArea = new RectangleF(Xmin, Ymin, Xmax - Xmin, Ymax - Ymin);

            // The visible window is reset to the whole zone after every import.
            Xwin1 = Xmin;
            Xwin2 = Xmax;
            Ywin1 = Ymin;
            Ywin2 = Ymax;

            List<List<PointF>> PointsStack = new List<List<PointF>>();
            foreach (List<PointD> segm in segments)
            {
                List<PointF> segmPointsF = new List<PointF>();
                foreach (PointD p in segm)
                {
                    // Points are shifted to the origin before being cast to float, which keeps
                    // float precision small near the origin.
                    segmPointsF.Add(new PointF((float)(p.X - XShift), (float)(p.Y - YShift)));
                }
                PointsStack.Add(segmPointsF);
            }
            return PointsStack;
        }

        /// <summary>
        /// Fills GeoList with poles from one file and homes from a second. Each dialog may be
        /// cancelled on its own, and the matching counter is then left as it was.
        /// </summary>
        public void ImportFromTXT()
        {
            List<PointF> Coords;

            // Poles
            Coords = ImportSetOfPoints("Выберите файл с координатами опор");
            if (Coords != null && !(Coords.Count < 0))
            {
                // Опоры
                foreach (PointF c in Coords)
                    GeoList.Add(new Pole(c.X, c.Y));

                // The counters are recounted over the whole GeoList, so poles or homes from
                // earlier imports are included.
                NumberOfPoles = GeoList.FindAll(el => el is Pole).Count;
            }

            // Homes
            Coords = ImportSetOfPoints("Выберите файл с координатами домов");
            if (Coords != null && !(Coords.Count < 0))
            {
                // Дома
                // Every four points outline one home; a last group of fewer than four is left out.
                for (int i = 0; i + 3 < Coords.Count; i += 4)
                {
                    PointF[] c = new PointF[4];
                    for (int j = 0; j < 4; j++)
                    {
                        c[j] = Coords[i + j];
                    }
                    GeoList.Add(new Home("", "", c));
                }

                NumberOfHomes = GeoList.FindAll(el => el is Home).Count;
            }
        }

        /// <summary>
        /// Reads plain "x y" pairs, with no geographic projection, and returns them shifted to the
        /// project origin. It updates the zone bounds and the window the same way as the polyline
        /// import but without the size check. Returns null if the dialog is cancelled.
        /// </summary>
        public List<PointF> ImportSetOfPoints(string Title)
        {
            StreamReader stream;
            using (var fileDialog = new OpenFileDialog())
            {
                fileDialog.InitialDirectory = Environment.CurrentDirectory;
                fileDialog.Title = Title;
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    var fileName = fileDialog.FileName;
                    stream = new StreamReader(fileName);
                }
                else
                {
                    return null;
                }

                // считывание координат вершин
                double minX = Params.INFINITY;
                double maxX = -Params.INFINITY;
                double minY = Params.INFINITY;
                double maxY = -Params.INFINITY;
                List<PointD> Coords1 = new List<PointD>();
                string line;
                using (stream)
                while ((line = stream.ReadLine()) != null)
                {
                    string[] words = line.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Count() <= 0) break;

                    // The first word is X and the second is Y. The numbers are parsed with the
                    // invariant culture, so the decimal separator is always a point.
                    double x = double.Parse(words[0], CultureInfo.InvariantCulture);
                    double y = double.Parse(words[1], CultureInfo.InvariantCulture);
                    Coords1.Add(new PointD(x, y));

                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }

                // проверяем предыдущие вызовы
                if (XmaxD <= XminD)
                {   // первый вызов - задание начала отсчета                 
                    XShift = minX;
                    YShift = minY;

                    XminD = 0;
                    XmaxD = maxX - XShift;
                    YminD = 0;
                    YmaxD = maxY - YShift;
                }
                else
                {   // последующие вызовы
                    XminD = Math.Min(XminD, minX - XShift);
                    YminD = Math.Min(YminD, minY - YShift);
                    XmaxD = Math.Max(XmaxD, maxX - XShift);
                    YmaxD = Math.Max(YmaxD, maxY - YShift);
                }
                Xmin = (float)XminD;
                Ymin = (float)YminD;
                Xmax = (float)XmaxD;
                Ymax = (float)YmaxD;
                ZoneArea = new RectangleF(Xmin, Ymin, Xmax - Xmin, Ymax - Ymin);

                Xwin1 = Xmin;
                Xwin2 = Xmax;
                Ywin1 = Ymin;
                Ywin2 = Ymax;

                List<PointF> Coords2 = new List<PointF>();
                foreach (PointD p in Coords1)
                {
                    Coords2.Add(new PointF((float)(p.X - XShift), (float)(p.Y - YShift)));
                }
                return Coords2;
            }
        }


        /// <summary>
        /// Rebuilds every name in the network, except for drop clusters, in a fixed order.
        /// Distribution and junction nodes are numbered first, then feeders are named after their
        /// end nodes or poles. Distribution cables and drop nodes are named by walking outward from
        /// each distribution node, and drop cables after their drop node and home. Messenger
        /// segments are rebuilt and named last. The walk relies on an empty name meaning "not named
        /// yet".
        /// </summary>
        public void setNames()
        {
            int n;
            foreach (NetElement el in NetList)
            {
                if (el is DropCluster) continue;
                // Clearing the names is required, because the cable and drop-node passes below
                // treat an empty name as unvisited.
                el.name = "";
            }

            int nDN = 0;
            NetList.ForEach(delegate (NetElement x)
            {
                if (x is DistrNode)
                {
                    DistrNode dn = (DistrNode)x;
                    // Nodes are numbered in NetList order with two digits, for example "РМ01",
                    // "РМ02". Later code drops the two-letter prefix with Substring(2) to get the
                    // number part.
                    dn.name = "РМ" + (++nDN).ToString("D2");
                }
            });

            int nJN = 0;
            NetList.ForEach(delegate (NetElement x)
            {
                if (x is JunctionNode)
                {
                    JunctionNode jn = (JunctionNode)x;
                    jn.name = "CМ" + (++nJN).ToString("D2");
                }
            });
            foreach (NetElement el in NetList)
            {
                if (el is FeederCable)
                {
                    FeederCable cab = (FeederCable)el;
                    int n1 = cab.FRList.Count;
                    Pole p1 = null;
                    Pole p2 = null;

                    // With one span, its two poles are the feeder's ends. With more spans,
                    // SetPolesOrder on the first two spans gives the outer start pole, and on the
                    // last two spans gives the outer end pole. With exactly two spans, the first
                    // call already gives both ends.
                    if (n1 == 1)
                    {
                        p1 = cab.FRList[0].CableRun.Pole1;
                        p2 = cab.FRList[0].CableRun.Pole2;
                    }
                    Pole bf, pz, pzz;
                    if (n1 > 1) SetPolesOrder(cab.FRList[0].CableRun, cab.FRList[1].CableRun, out p1, out pz, out pzz, out p2);
                    if (n1 > 2) SetPolesOrder(cab.FRList[n1 - 2].CableRun, cab.FRList[n1 - 1].CableRun, out bf, out pz, out pzz, out p2);

                    // A feeder end is named after the distribution or junction node standing on
                    // that pole. If there is none, it falls back to "оп." plus the pole name. For
                    // example, a 16-fibre feeder gives "Фидер-16 РМ01-оп.7".
                    NetElement nn1 = NetList.Find(x => (x is DistrNode) && ((DistrNode)x).BasePole == p1 || (x is JunctionNode) && ((JunctionNode)x).BasePole == p1);
                    NetElement nn2 = NetList.Find(x => (x is DistrNode) && ((DistrNode)x).BasePole == p2 || (x is JunctionNode) && ((JunctionNode)x).BasePole == p2);
                    string s1 = "оп." + p1.name;
                    if (nn1 != null) s1 = nn1.name;
                    string s2 = "оп." + p2.name;
                    if (nn2 != null) s2 = nn2.name;
                    cab.name = "Фидер-" + cab.NumberOfFibers.ToString() + " " + s1 + "-" + s2;
                }
            }

            // От каждой точки ответвления рекурсивным алгоритмом проходим по всем кабелям.
            // Если опора заканчивает кабель, то присваиваем имя дроп муфте
            // обнуляем счетчик
            n = 0;
            foreach (NetElement el in NetList)
            {
                if (el is DistrNode)
                {
                    DistrNode Node = (DistrNode)el;     // точка ответвления
                    Pole p0 = Node.BasePole;            // опора на которой эта точка
                    int cp = 0;                         // счетчик дроп-муфт у опоры
                    // Depth-first walk over distribution cables. The stack holds the node being
                    // expanded, starting from the distribution node itself. A cable is taken only
                    // while its name is empty, so each cable is named once. The top of the stack
                    // is popped only when no unnamed cable touches its pole.
                    string name = Node.name.Substring(2);    // длина имени + вложенности

                    // текущее имя муфты (с учетом вложенности)
                    Stack<NetElement> stack = new Stack<NetElement>();
                    stack.Push(Node);
                    while (stack.Count > 0)
                    {
                        NetElement el1 = stack.Peek();   // текущая опора
                        if (el1 == Node)
                        {
                            p0 = Node.BasePole;     // опора - точка начала
                            // At the distribution node, the start label is its number plus ".00".
                            // For example, "РМ03" gives "03.00".
                            name = Node.name.Substring(2) + ".00";
                        }
                        else
                        {
                            p0 = ((DropNode)el1).BasePole;     // опора - куда пришли
                            name = ((DropNode)el1).name.Substring(2);
                        }

                        // ищем кабель, начальная или конечная точка
                        NetElement el2 = NetList.Find(x => (x is DistrCable) && x.name == "" &&
                        (((DistrCable)x).PolesList[0] == p0 || ((DistrCable)x).PolesList[((DistrCable)x).PolesList.Count - 1] == p0)
                        );

                        if (el2 == null)
                        {
                            stack.Pop();
                            continue;
                        }
                        DistrCable cab = (DistrCable)el2;

                        n++;
                        string s1 = cab.type == DistrCable.CableType.adss ? "С" : "Н";   //???!!!
                        // The cable name starts with the type letter and a two-digit fibre count.
                        // For example, an adss cable with 8 fibres from "03.00" gives the prefix
                        // "РКС08 03.00-".
                        string s2 = "РК" + s1 + cab.NumberOfFibers.ToString("D2") + " " + name + "-";

                        // последняя опора
                        if (cab.PolesList[0] != p0) cab.PolesList.Reverse();
                        Pole p1 = cab.PolesList[cab.PolesList.Count - 1];
                        NetElement el3 = NetList.Find(
                            x => (x is DistrNode) && ((DistrNode)x).BasePole == p1 || (x is DropNode) && ((DropNode)x).BasePole == p1);

                        // имя муфты, если существует на последней опоре
                        // если не нашли то .XX
                        if (el3 == null)
                        {
                            // The cable is named with an XX.XX placeholder, and the walk does not
                            // go past it.
                            cab.name = s2 + "XX.XX";
                            ShowInfo("?Распред. кабель не входит в муфту");
                            continue;
                        }
                        // если это точка (следующая активная опора)
                        if (el3 is DistrNode)
                        {
                            // The walk stops at another distribution node, whose own walk covers
                            // the cables beyond it. The cable is named after that node with ".00".
                            cab.name = s2 + el3.name.Substring(2) + ".00";
                            continue;
                        }

                        // наконец, дроп-муфта
                        DropNode dn = (DropNode)el3;
                        // уже была сформирована (было присвоено имя) и нашли ее через другой кабель
                        if (dn.name != "")
                        {
                            // The drop node was already named through another cable. This cable
                            // reuses its name, and the node is not pushed again, so no cycles
                            // occur.
                            cab.name = s2 + dn.name.Substring(2);
                            continue;
                        }

                        // сформировать ее имя
                        cp++;
                        // The new drop node is numbered in order under the starting distribution
                        // node. For example, the first drop node reached from "РМ03" becomes
                        // "ДМ03.01", and the cable becomes "РКС08 03.00-03.01". Pushing it
                        // continues the walk from its pole.
                        dn.name = "ДМ" + Node.name.Substring(2) + "." + cp.ToString("D2");
                        cab.name = s2 + dn.name.Substring(2);

                        stack.Push(dn);
                    }
                }
            }

            // на фидерах могут остаться РК без dropNodes В случае присоединения через ЭКСИС
            foreach (NetElement el in NetList)
            {
                // Cables that no walk reached get only the type letter and fibre count, with no
                // ends, plus a warning.
                if (el is DistrCable && el.name == "")
                {
                    ShowInfo("?Существуют РК, неподключенные к фидеру");
                    DistrCable cab = (DistrCable)el;
                    string s1 = cab.type == DistrCable.CableType.adss ? "С" : "Н";
                    cab.name = "РК" + s1 + cab.NumberOfFibers.ToString("D2");
                    continue;
                }
            }

            n = 0;
            foreach (NetElement el in NetList)
            {
                if (el is DropNode && el.name == "")
                {
                    ShowInfo("?Существуют ДМ, неподключенные к фидеру");
                    DropNode dn = (DropNode)el;
                    // Drop nodes that no walk reached are numbered separately as "ДМXX.01",
                    // "ДМXX.02", and so on.
                    dn.name = "ДМXX." + (++n).ToString("D2");
                    continue;
                }
            }

            foreach (NetElement el in NetList)
            {
                if (el is DropNode)
                {
                    DropNode dn = (DropNode)el;
                    foreach (DropCable cab in dn.DropCables)
                    {
                        // Drop cables are named from their drop node's number and the connected
                        // home's name. "д." is added unless the home name already starts with a
                        // lowercase "д". For example, node "ДМ03.01" and home "12" give "ДК
                        // 03.01-д.12".
                        cab.name = "ДК " + dn.name.Substring(2) + "-";
                        if (!cab.Home_Connected.name.StartsWith("д", false, CultureInfo.InvariantCulture))
                            cab.name = cab.name + "д.";
                        cab.name = cab.name + cab.Home_Connected.name;
                    }
                }
            }

            // Тросы
            NetList.RemoveAll(x => x is MessengerSegment);
            // Old messenger segments are removed before rebuilding, so repeated naming does not
            // add duplicates. The new segments are appended after they are named.
            List<MessengerSegment> Messengers = FormMessengerSegments();

            foreach (MessengerSegment ms in Messengers)
            {
                int n1 = ms.MRList.Count;
                Pole p1 = null;
                Pole p2 = null;

                if (n1 == 1)
                {
                    p1 = ms.MRList[0].CableRun.Pole1;
                    p2 = ms.MRList[0].CableRun.Pole2;
                }
                Pole bf, pz, pzz;
                // End poles are found the same way as for feeders. The segment is named "Трос
                // оп.A-оп.B" after its two outer poles.
                if (n1 > 1) SetPolesOrder(ms.MRList[0].CableRun, ms.MRList[1].CableRun, out p1, out pz, out pzz, out p2);
                if (n1 > 2) SetPolesOrder(ms.MRList[n1 - 2].CableRun, ms.MRList[n1 - 1].CableRun, out bf, out pz, out pzz, out p2);

                string s1 = "оп." + p1.name;
                string s2 = "оп." + p2.name;
                ms.name = "Трос " + s1 + "-" + s2;
            }
            NetList.AddRange(Messengers);
            // end of Trubs namming
        }

        /// <summary>
        /// Orders the poles of two spans that share a pole as a path p1→p2=p2a→p3, with the shared
        /// pole in the middle. For example, spans (A,B) and (C,A) share A through Pole1 and Pole2
        /// and give p1=B, p2=A, p2a=A, p3=C. If the spans share no pole, the outputs keep the raw
        /// order and a warning is shown.
        /// </summary>
        public void SetPolesOrder(CableRun cr1, CableRun cr2, out Pole p1, out Pole p2, out Pole p2a, out Pole p3)
        {
            Pole Pol1, Pol2, Pol2a, Pol3;

            Pol1 = cr1.Pole1;
            Pol2 = cr1.Pole2;
            Pol2a = cr2.Pole1;
            Pol3 = cr2.Pole2;
            p1 = Pol1;
            p2 = Pol2;
            p2a = Pol2a;
            p3 = Pol3;

            // самый обычный случай
            if (Pol2 == Pol2a) return;

            // три других возможности
            if (Pol1 == Pol3)
            {
                p1 = Pol2;
                p2 = Pol1;
                p2a = Pol3;
                p3 = Pol2a;
            }
            else if (Pol1 == Pol2a)
            {
                p1 = Pol2;
                p2 = Pol1;
                p2a = Pol2a;
                p3 = Pol3;
            }
            else if (Pol2 == Pol3)
            {
                p1 = Pol1;
                p2 = Pol2;
                p2a = Pol3;
                p3 = Pol2a;
            }
            else ShowInfo("?Error--SetPolesOrder--non adjacent segments");

            return;



        }

        /// <summary>
        /// Groups MessengerRun spans into MessengerSegment chains. Each run's name serves as a
        /// visited marker, set to the segment number once the run is taken. Starting from any
        /// unvisited run, the chain is extended at both end poles, p1 and p2. At each end, only the
        /// straightest continuation is accepted. The loop repeats while a pass made the segment
        /// longer.
        /// </summary>
        public List<MessengerSegment> FormMessengerSegments()
        {
            // сбрасываем имя объекта
            foreach (NetElement el in NetList)
            {
                if (el is MessengerRun) ((MessengerRun)el).name = "";
            }

            List<MessengerSegment> Messengers = new List<MessengerSegment>();


            int n = 0;
            MessengerSegment ms = new MessengerSegment();
            foreach (NetElement el in NetList)
            {
                //Сегмент 
                if ((el is MessengerRun) && ((MessengerRun)el).name == "")
                {
                    // выбор начального сегмента
                    MessengerRun mr = (MessengerRun)el;
                    n++;
                    ms = new MessengerSegment();
                    ms.Add(mr);
                    // Marking the run excludes it from the candidate queries below and from
                    // starting another segment.
                    mr.name = n.ToString();   // пометка просмотра
                    ms.name = n.ToString();
                    Pole p1 = mr.CableRun.Pole1;
                    Pole p2 = mr.CableRun.Pole2;

                    // ищем все остальные сегменты
                    int nh0;
                    do
                    {
                        nh0 = ms.Count;
                        // на конце с p1
                        List<MessengerRun> list1 = NetList.Where(x => x is MessengerRun && x.name == "" &&
                            (((MessengerRun)x).CableRun.Pole1 == p1 || ((MessengerRun)x).CableRun.Pole2 == p1))
                            .Select(x => ((MessengerRun)x)).ToList();
                        if (list1 != null && list1.Count > 0)
                        {
                            MessengerRun mrstart = ms.MRList[0];
                            // The current first run is added to the unvisited runs at pole p1.
                            // GetAlignedPair then picks the pair with the smallest turn angle
                            // among all of them.
                            list1.Add(mrstart);
                            while (list1.Count > 1)
                            {
                                // mr2 прилегает к mr1 
                                float angle = GetAlignedPair(list1, out MessengerRun mr1, out MessengerRun mr2);
                                if (mr1 == null || mr2 == null) break;

                                // зацикленный список
                                if (mr2 == mrstart)
                                {
                                    Pole p, pz, pzz;
                                    // The new run is joined to the front. SetPolesOrder gives its
                                    // far pole as the new p1 end.
                                    SetPolesOrder(mr1.CableRun, mrstart.CableRun, out p, out pz, out pzz, out Pole px);
                                    mr1.name = n.ToString();
                                    ms.MRList.Insert(0, mr1);
                                    p1 = p;
                                    break;
                                }
                                else if (mr1 == mrstart)
                                {
                                    Pole p, pz, pzz;
                                    SetPolesOrder(mr2.CableRun, mrstart.CableRun, out p, out pz, out pzz, out Pole px);
                                    mr2.name = n.ToString();
                                    ms.MRList.Insert(0, mr2);
                                    p1 = p; break;
                                }

                                // следующий отрезок
                                list1.Remove(mr1);
                                list1.Remove(mr2);
                            }
                        }

                        // to p2
                        List<MessengerRun> list2 = NetList.Where(x => x is MessengerRun && x.name == "" &&
                            (((MessengerRun)x).CableRun.Pole1 == p2 || ((MessengerRun)x).CableRun.Pole2 == p2))
                            .Select(x => ((MessengerRun)x)).ToList();
                        if (list2 != null && list2.Count > 0)
                        {
                            MessengerRun mr2last = ms.MRList[ms.Count - 1];
                            list2.Add(mr2last);
                            while (list2.Count > 1)
                            {
                                float angle = GetAlignedPair(list2, out MessengerRun mr1, out MessengerRun mr2);
                                if (mr1 == null || mr2 == null) break;

                                if (mr2 == mr2last)
                                {
                                    Pole p, pz, pzz;
                                    // Here the end run comes first in SetPolesOrder, so p3 gives
                                    // the far pole of the new last run as the new p2 end.
                                    SetPolesOrder(mr2last.CableRun, mr1.CableRun, out p, out pz, out pzz, out Pole p2a);
                                    mr1.name = n.ToString();
                                    ms.MRList.Add(mr1);
                                    p2 = p2a;
                                    break;
                                }
                                else if (mr1 == mr2last)
                                {
                                    Pole p, pz, pzz;
                                    SetPolesOrder(mr2last.CableRun, mr2.CableRun, out p, out pz, out pzz, out Pole p2a);
                                    mr2.name = n.ToString();
                                    ms.MRList.Add(mr2);
                                    p2 = p2a;
                                    break;
                                }


                                list2.Remove(mr1);
                                list2.Remove(mr2);
                            }
                        }
                    } while (ms.Count > nh0);
                    Messengers.Add(ms);
                }
            }
            return Messengers;
        }

        /// <summary>
        /// Finds, among all unordered pairs in the list, the two runs with the smallest turn angle.
        /// mr1 is always the run with the higher index. The search starts at 180 and uses a strict
        /// comparison, so a pair at exactly 180° or non-adjacent spans (INFINITY) is never chosen.
        /// If nothing is chosen, both outputs stay null, a warning is shown, and 180 is returned.
        /// </summary>
        public float GetAlignedPair(List<MessengerRun> mrl, out MessengerRun mr1, out MessengerRun mr2)
        {
            float fa = 180;
            mr1 = null; mr2 = null;

            if (mrl != null && mrl.Count > 1)
            {
                float an;
                for (int i = 1; i < mrl.Count; i++)
                {
                    for (int j = 0; j < i; j++)
                    {
                        an = LineTurnAngle(mrl[i].CableRun, mrl[j].CableRun);
                        if (an < fa) { fa = an; mr1 = mrl[i]; mr2 = mrl[j]; }
                    }

                }
            }
            if (mr1 == null || mr2 == null) ShowInfo("?GetAlignedPair - null output");
            return fa;
        }

        /// <summary>
        /// Returns the turn angle in degrees between two spans that share a pole: 0 means a
        /// straight continuation and 180 means doubling back. It finds the two free ends and
        /// applies the law of cosines, where a=(d3²-d1²-d2²)/(2·d1·d2) equals the cosine of the
        /// turn. For example, with d1=30 and d2=40, d3=70 gives a=1 and 0°, d3=50 gives a=0 and
        /// 90°, and d3=10 gives a=-1 and 180°. Spans that share no pole return INFINITY.
        /// </summary>
        public float LineTurnAngle(CableRun cr1, CableRun cr2)
        {
            Pole pa, pb;           // свободные концы пролетов

            if (cr1.Pole1 == cr2.Pole1)
            {
                pa = cr1.Pole2;
                pb = cr2.Pole2;
            }
            else if (cr1.Pole2 == cr2.Pole2)
            {
                pa = cr1.Pole1;
                pb = cr2.Pole1;
            }
            else if (cr1.Pole1 == cr2.Pole2)
            {
                pa = cr1.Pole2;
                pb = cr2.Pole1;
            }
            else if (cr1.Pole2 == cr2.Pole1)
            {
                pa = cr1.Pole1;
                pb = cr2.Pole2;
            }
            else
            {
                ShowInfo("?LineTurnAngle несмежные пролеты");
                return Params.INFINITY;
            }

            // теперь треугольник
            double d1 = cr1.Length;                     // длина пролета 1
            double d2 = cr2.Length;                     // длина пролета 2
            double d3 = MathX.Distance(pa.Coords, pb.Coords);   // расстояние между свободными концами

            // угол между прямыми
            double a = (d3 * d3 - d1 * d1 - d2 * d2) / 2 / d1 / d2;
            double an;
            // Both branches give acos(a), because 180-acos(-a)=acos(a). The clamps keep rounding
            // error from pushing a outside [-1,1] before Math.Acos.
            if (a >= 0)
            {
                a = Math.Min(a, 1);
                an = Math.Acos(a) * 180.0 / Math.PI;
            }
            else
            {
                a = Math.Max(a, -1);
                an = 180 - Math.Acos(-a) * 180.0 / Math.PI;
            }

            return (float)an;
        }

        /// <summary>
        /// Compares the connected homes with the archive file name+".homes", which stores longitude
        /// and latitude pairs. Returns the new archive size after saving. If adding the new homes
        /// would exceed the limit, it returns the negative excess and leaves the file unchanged.
        /// For example, an archive of 95 with 10 new homes and a limit of 100 returns -5. The same
        /// archive with 3 new homes is saved with 98 and returns 98.
        /// </summary>
        public int CheckHomes(string name, int maximalNumberOfHomes)
        {
            // восстановление начального состояния архива домов  
            List<PointD> HomesLonLat = new List<PointD>();
            BinaryFormatter formatter1 = new BinaryFormatter();
            formatter1.Binder = new HomesArchiveBinder();

            // открываем файл с архивом домов
            try
            {
                // A missing file and a file that fails to deserialize, including one rejected by
                // the binder, both start an empty archive.
                using (Stream stream1 = new FileStream(name + ".homes", FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    try
                    {
                        HomesLonLat = (List<PointD>)formatter1.Deserialize(stream1);
                    }
                    catch
                    {
                        HomesLonLat = new List<PointD>();
                        ShowInfo("Новый архив домов: ", name);
                    }
                }
            }
            catch
            {
                HomesLonLat = new List<PointD>();
                ShowInfo("Новый архив домов: ", name);
            }

            // перебираем дома в файле проекта

            List<PointD> newHomesLonLat = new List<PointD>();

            GeoList.ForEach(delegate (GeoElement x)
            {
                if (x is Home && ((Home)x).Connected)
                {
                    Home ll1 = (Home)x;
                    bool FoundInArchive = false;
                    foreach (PointD ll2 in HomesLonLat)
                    {
                        // Each archived point is projected into local plane coordinates. A home
                        // counts as archived if an archived point lies within 5 coordinate units
                        // of it.
                        PointF ll3 = new PointF((float)(GeoPr.lonToX(ll2.X) - XShift), (float)(GeoPr.latToY(ll2.Y) - YShift));
                        if (MathX.Distance(ll1.Coords, ll3) <= 5)
                        {
                            FoundInArchive = true;
                            break;
                        }
                    }

                    if (!FoundInArchive)
                    {
                        // New homes are stored back in longitude and latitude through the inverse
                        // projection, so the archive does not depend on the project's origin.
                        newHomesLonLat.Add(new PointD(GeoPr.xToLon(ll1.Coords.X + XShift), GeoPr.yToLat(ll1.Coords.Y + YShift)));
                    }
                }
            });

            ShowInfo("Новых домов: ", newHomesLonLat.Count);

            // проверяем ограничение и добавляем новый архив домов
            int n = 0;
            if (HomesLonLat.Count + newHomesLonLat.Count > maximalNumberOfHomes)
            {
                n = maximalNumberOfHomes - HomesLonLat.Count - newHomesLonLat.Count;
            }
            else
            {
                HomesLonLat.AddRange(newHomesLonLat);
                // FileMode.Create overwrites the whole file with the merged list.
                using (Stream stream2 = new FileStream(name + ".homes", FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    formatter1.Serialize(stream2, HomesLonLat);
                }
                n = HomesLonLat.Count;
            }

            return n;

        }

        // допускает в архиве домов только список координат
        private sealed class HomesArchiveBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves each serialized type from its assembly-qualified name. It accepts only the
            /// coordinate list, the point type and a point array, and throws for anything else, so
            /// CheckHomes treats that archive as new.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == typeof(List<PointD>) || type == typeof(PointD) || type == typeof(PointD[]))
                    return type;
                throw new SerializationException("Недопустимый тип в архиве домов");
            }
        }


        // услуга провайдера - кластеризация и построение дроп-сети
        public void processRegion(Graphics graph)
        {
            // Clusters homes around poles and builds a drop network for each cluster. The homes
            // used are the selected ones if any are selected, otherwise all unconnected homes.
            // Poles and the existing cable runs bound the clustering region, which is stored in
            // the region field for redrawing.
            List<Home> hl = new List<Home>();

            // выбираем дома и формируем Q-лист
            if (SelectedElements != null && SelectedElements.Count > 0)
                hl = SelectedElements.FindAll(x => x is Home).Select(x => (Home)x).ToList();
            if (hl == null || hl.Count == 0)
                hl = GeoList.FindAll(x => x is Home && !((Home)x).Connected).Select(x => (Home)x).ToList();
            List<HomeRun> homeRunList = GenerateHomeRuns(hl, null);   // hl - целиком!!! = всем домам

            // Q-list полей опор:
            List<Pole> poleL = GeoList.FindAll(x => x is Pole).Select(x => (Pole)x).ToList();
            // Q-list фидерных кабелей:
            List<CableRun> feederRunL = NetList.FindAll(x => x is CableRun).Select(x => (CableRun)x).ToList();
            // генерим рабочее поле
            region = new Region(graph, poleL, hl, feederRunL, homeRunList);
            List<Cluster> outputClusters = null;
            // кластеризация (построение ядра и хвоста)
            int badLimit = hl.Count / 3;
            do
            {
                outputClusters = region.process();
                if (region.processed) break;
            } while (--badLimit > 0);
            hl.ForEach(x => x.Selected = false);

            if (outputClusters == null)
            {
                ShowInfo("?Не удалось построить кластеры");
                return;
            }
            // Clusters are tidied only after a successful run, never when process returned null.
            region.tidyClusters();  // post-processing tail adding

            // проектирование сети кластеров
            int dclc = 0;
            foreach (Cluster cl in outputClusters)
            {
                List<Pole> poleL1 = new List<Pole>();
                // Each cluster is connected to the poles under its nodes. Only a non-null drop
                // node is rebuilt and counted in the result.
                cl.nodeList.ForEach(delegate (Node x) { poleL1.Add(x.BasePole); });

                DropNode dropNode = ConnectHomesUW(cl.homeList, poleL1, null, true); // без обновления!!!
                // When DemoVersion is set, once NumberOfConnected reaches 300 the remaining
                // clusters are skipped, after the current one has been connected.
                if (DemoVersion && NumberOfConnected >= 300)
                {
                    MessageBox.Show("        Достигнут предел числа подключений (300) для версии лайт.\n  Для приобретения полной версии обратитесь в компанию Пример:"
                        + "\n                    email: sales@vendor.example   тел:+7(000)000-00-00"
                        , "Ошибка");
                    break;
                }

                if (dropNode != null)
                {
                    RebuildDropNode(dropNode);
                    dclc++;
                }

            }   // пересправки кластеров в пределах региона

            ShowInfo("Построено кластеров  ", dclc);

        }   // услуга провайдера - построение сети дроп-кабелей

        // удаляет все дроп-кабели
        public void clearDropClusters()
        {
            // Drop nodes are copied to a separate list first, because RemoveDropNode changes
            // NetList during the loop. Clearing each home's cluster reference lets the homes be
            // clustered again.
            NetList.FindAll(x => x is DropNode).Select(x => (DropNode)x).ToList().ForEach(x => RemoveDropNode(x));
            NetList.RemoveAll(x => x is DropCluster);
            GeoList.ForEach(delegate (GeoElement x) { if (x is Home) ((Home)x).cluster = null; });
        }

        public void regionRedraw(Graphics gr)
        {
            // The region exists only after processRegion, so nothing is drawn before that.
            if (region != null)
                region.regionRedraw(gr);
        }

        /// <summary>
        /// These counters scan NetList on every read. NumberOfDropClusters counts drop nodes, and
        /// NumberOfMessengers counts individual messenger spans, not merged segments.
        /// </summary>
        public int NumberOfDistrCables
        { get { return NetList.FindAll(x => x is DistrCable).Count(); } }

        public int NumberOfDropClusters
        { get { return NetList.FindAll(x => x is DropNode).Count(); } }

        public int NumberOfFeeders
        { get { return NetList.FindAll(x => x is FeederCable).Count(); } }

        public int NumberOfMessengers
        { get { return NetList.FindAll(x => x is MessengerRun).Count(); } }
    }
}
