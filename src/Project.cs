/*
 * Imports building outlines from a user-chosen OpenStreetMap file and roads from an online
 * OpenStreetMap query into the project's geographic element list, keeping everything in one local
 * planar frame. Longitude and latitude are projected by GeoPr, and then XShift and YShift are
 * subtracted so that the origin sits at the lower-left corner of the data. When an import reaches
 * left of or below the current origin, the origin moves, and GeoShift moves every existing element
 * by the same amount so that old and new data stay aligned. importStreetsFromOSM reads the XminD
 * to YmaxD extent that the building import maintains. The home, pole, apartment and subscriber
 * totals are recomputed after each building import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Xml.Linq;
using System.Net;

namespace GartaRex
{
    [Serializable]
    public partial class Project
    {
        [NonSerialized]
        public Region region = new Region();
//**************************************
        List<GeoElement> GeoList;
        List<NetElement> NetList;
        public bool DemoVersion = false;
//**************Свойства проекта*************
        public string projectCulture;
        public string projectVersion;
        public string projectProgramVersion;
        public bool ViewHomes;
        public bool ViewPoles;
        public bool ViewStreets;
        public bool ViewHomeRuns;
        public bool ViewCableRuns;
        public bool ViewMessenger;
        public bool ViewDropCables;
        public bool ViewDistrCables;
        public bool ViewDropNodes;
        public bool ViewDistrNodes;
        public bool ViewClusters;
        public bool ViewFeederCable;
        private string[] StatNames;		//названия столбцов в таблице показателей
//**************************************
        public string ProjectName;
        public string ProjectDir;
        /// <summary>
        /// Geographic origin in degrees; an X above 360 cannot be a longitude, so
        /// importHomesFromOsm treats it as not yet set and takes it from the file's bounds.
        /// </summary>
        public PointD GeoRef;
        public GeoProj GeoPr;
        /// <summary>
        /// Projected coordinates of the local origin; subtracting these from GeoPr output gives
        /// local coordinates.
        /// </summary>
        double XShift; 
        double YShift;
        /// <summary>
        /// Data extent in local coordinates; after an import the minimums are at or above zero and
        /// the maximums only grow.
        /// </summary>
        double XminD;
        double YminD;
        double XmaxD;
        double YmaxD;
        /// <summary>
        /// Single-precision copies of the extent used to build ZoneArea and the initial view
        /// window.
        /// </summary>
        float Xmin;
        float Ymin;
        float Xmax;
        float Ymax;
        public float Xwin1;
        public float Xwin2;
        public float Ywin1;
        public float Ywin2;
        int NumberOfHomes;
        int NumberOfPoles;
        int NumberOfAppartment;
        int NumberOfSubscribers;
        public int NumberOfConnected;
        private RectangleF ZoneArea;   //рамка для vуниверсальзации всей отрисовки
        public int SelectedIndex = 999;
        public List<Element> SelectedElements;
        [NonSerialized]
        private Graphics Graph;
        [NonSerialized]
        public geoInit geoInitialize;
        [NonSerialized]
        public ShowInfoProc ShowInfo;
        [NonSerialized]
        public ShowInfoProc logPrint;

        [NonSerialized]
        private Dictionary<Pole, int> PolesDict;		//словарь сооtветствий опоры и ее порядкового номера в перечне опор
        [NonSerialized]
        private float[,] PolesDist;					//матрица расстояний через опоры между всеми опорами
        [NonSerialized]
        private Pole[,] PolesNext;					//матрица опор - следующих в пути между всеми опорами
        [NonSerialized]
        private bool PolesDistByLength;			//PolesDist holds lengths (EvalPolesDist), not weights (EvalPolePathWeight)
        [NonSerialized]
        private Dictionary<Pole, List<CableRun>> PoleCrList; //словарь списков кабелей, проходящих по опоре
//*************Инициализация и глобальные переменные ********************/
    /*-----------------------------------------------------------------------------*/
 //*******************Методы импорта******************************   
    /*-----------------------------------------------------------------------------*/
    /*-------------------------импорт домов из OpenStreetMap------------------------*/
    /*-----------------------------------------------------------------------------*/
        public void importHomesFromOsm()
        {
            XDocument Doc;
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.InitialDirectory = Environment.CurrentDirectory;
                ofd.Filter = "OpenStreetMap files (.osm)|*.osm";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    Doc = XDocument.Load(ofd.FileName);
                }
                else
                {
                    ShowInfo("?Ошибка открытия файла osm", null);
                    return;
                }
            }
            //если начало географических координат не задано, то устанавливаем его по границам плана OSM - 
            //координаты левого нижнего угла
            if (GeoRef.X > 360)
            {
                GeoRef = Doc.Descendants("bounds")
                    .Select(bounds => new PointD(
                        double.Parse(bounds.Attribute("minlon").Value,
                            CultureInfo.InvariantCulture),
                        double.Parse(bounds.Attribute("minlat").Value,
                            CultureInfo.InvariantCulture))).FirstOrDefault();
                GeoPr.Init(GeoRef);
            }
            // The file's bounds projected to absolute X and Y, before the local shift is taken
            // off.
            double XminEx = Doc.Descendants("bounds")
                .Select(bounds => GeoPr.lonToX(
                        double.Parse(bounds.Attribute("minlon").Value,
                           CultureInfo.InvariantCulture))).FirstOrDefault();
            double XmaxEx = Doc.Descendants("bounds")
                .Select(bounds => GeoPr.lonToX(
                        double.Parse(bounds.Attribute("maxlon").Value,
                           CultureInfo.InvariantCulture))).FirstOrDefault();
            double YminEx = Doc.Descendants("bounds")
                .Select(bounds => GeoPr.latToY(
                        double.Parse(bounds.Attribute("minlat").Value,
                           CultureInfo.InvariantCulture))).FirstOrDefault();
            double YmaxEx = Doc.Descendants("bounds")
                .Select(bounds => GeoPr.latToY(
                        double.Parse(bounds.Attribute("maxlat").Value,
                           CultureInfo.InvariantCulture))).FirstOrDefault();
            //Таблица Pts - помещает координаты точек osm в систему координат OSM + vали смещение
            //до начала координат.
            float Xmin1 = (float)Math.Min(XminD, XminEx - XShift);
            float Xmax1 = (float)Math.Max(XmaxD, XmaxEx - XShift);
            float Ymin1 = (float)Math.Min(YminD, YminEx - YShift);
            float Ymax1 = (float)Math.Max(YmaxD, YmaxEx - YShift);
            // The cast binds before the division, so this is whole kilometres, truncated: a 10999
            // m diagonal gives 10 and passes, while 11000 m gives 11 and stops the import with
            // nothing changed.
            int dist1 = (int)MathX.Distance(new PointF(Xmin1, Ymin1), new PointF(Xmax1, Ymax1)) / 1000;
            if (dist1 > 10)
            {
                logPrint("?Ошибка импорта. Большой разброс координат ", dist1.ToString() + "км");
                return;
            }
            //dx и dy - смещения OSM-карты от существующей
            double dx = (XminD + XShift) - XminEx;
            double dy = (YminD + YShift) - YminEx;
            //в первом случае (dx>0) OSM-карта не может быть правее текущей - смещаем текущую вправо
            float shiftX = 0, shiftY = 0;
            if (dx > 0)
            {
                // Example: XShift=1000, XminD=0, XminEx=950 gives dx=50; the origin moves to 950,
                // and existing elements must move +50 to keep their absolute position.
                shiftX = (float)(XShift - XminEx);
                XShift = XminEx;
                XminD = 0;
            }
            if (dy > 0)
            {
                shiftY = (float)(YShift - YminEx);
                YShift = YminEx;
                YminD = 0;
            }
            // Existing elements are shifted only when the origin actually moved; otherwise their
            // local coordinates are still valid.
            if (shiftX > 0 || shiftY > 0)
            {
                GeoShift(shiftX, shiftY);
            }
            // The old maximums move with the shift just applied, and are then compared with the
            // file's against the possibly new origin, so the extent covers both.
            XmaxD = Math.Max(XmaxD + shiftX, XmaxEx - XShift);
            YmaxD = Math.Max(YmaxD + shiftY, YmaxEx - YShift);
            Xmin = (float)XminD;
            Ymin = (float)YminD;
            Xmax = (float)XmaxD;
            Ymax = (float)YmaxD;
            // The view window is reset to the whole extent after every import.
            ZoneArea = new RectangleF(Xmin, Ymin, Xmax - Xmin, Ymax - Ymin);
            Xwin1 = Xmin;
            Xwin2 = Xmax;
            Ywin1 = Ymin;
            Ywin2 = Ymax;
            //Сбор координат точек
            var Pts1 = Doc.Descendants("node")
                .Select(node => new
                {
                    id = long.Parse(node.Attribute("id")
                      .Value),
                    Coord = new PointD(
                        GeoPr.lonToX(
                            double.Parse(node.Attribute("lon")
                                .Value, CultureInfo.InvariantCulture)),
                        GeoPr.latToY(
                            double.Parse(node.Attribute("lat")
                                .Value, CultureInfo.InvariantCulture)))
                }).ToList();
            ShowInfo("Всего узлов: ", Pts1.Count());
            //сбор координат точек в список словаря - номер точки - координата 
            var PtDict = Pts1.ToDictionary(p => p.id,
                p => new PointF((float)(p.Coord.X - XShift), (float)(p.Coord.Y - YShift)));
            //сбор объектов (линий и контуров) с признаком "building"
            var ways = Doc.Descendants("way")
                .Where(way => way.Descendants("tag")
                .Where(tag => tag.Attribute("k").Value == "building")
                .Select(tag => 1).Count() > 0)
                .Select(way => new
                {
                    street = way.Descendants("tag")
                        .Where(tag => tag.Attribute("k").Value == "addr:street")
                        .Select(tag => tag.Attribute("v").Value).ToArray(),
                    number = way.Descendants("tag")
                        .Where(tag => tag.Attribute("k").Value == "addr:housenumber")
                        .Select(tag => tag.Attribute("v").Value).ToArray(),
                    Pts = way.Descendants("nd")
                        .Select(nd => PtDict[long.Parse(nd.Attribute("ref").Value)]).ToArray()
                }).ToList();
            int ncount = 0;
            foreach (var w in ways)
            {
                // A missing tag leaves an empty array, so both values fall back to an empty
                // string.
                string Hstreet = (w.street != null && w.street.Length > 0)  ? w.street[0] : "";
                string Hid = (w.number != null && w.number.Length > 0) ? w.number[0] : "";
                Home C;
                try
                {
                    // The Home is built before the address test, so an outline the constructor
                    // rejects is skipped through the catch even when it has an address.
                    C = new Home(Hstreet, Hid, w.Pts);
                    // Buildings with neither a street nor a number are left out of the project.
                    if (Hstreet == "" && Hid == "")
                    {
                        continue;
                    }
                    C.name = Hstreet;
                    // Example: street "Main" and number "12" give "Main,12"; with only one of
                    // them, the name is that value alone.
                    if (Hstreet !="" && Hid != "") C.name += ",";
                    C.name += Hid;
                    GeoList.Add(C);
                    ncount++;
                }
                catch
                {
                    C = null;
                }
            }
            // Reports every building way read, including those skipped above; ncount holds the
            // number actually added.
            ShowInfo("Всего прочитано домов: ", ways.Count());
            // Totals are taken over the whole GeoList, so elements from earlier imports are
            // counted again rather than added on top.
            NumberOfHomes = GeoList.FindAll(el => el is Home).Count;
            NumberOfPoles = GeoList.FindAll(el => el is Pole).Count();

            NumberOfAppartment = GeoList.FindAll(el => el is Home).Select(el => ((Home)el).NumberOfAppartments).Sum();
            NumberOfSubscribers = GeoList.FindAll(el => el is Home).Select(el => ((Home)el).NumberOfSubscribers).Sum();
        }
        /*------------------------------------------------------------*/
        /*--------- импорт улиц и автодорог из OSM  ------------------*/
        /*------------------------------------------------------------*/
        public int importStreetsFromOSM()
        {
            //XML-формат команды для OSM-дадим дальше
            int scount = 0;
            // Builds an XML query in the Overpass script form: ways tagged highway inside a box,
            // joined with their nodes through way-node recursion, then printed.
            XElement Slist = new XElement("osm-script");
            XElement Query = new XElement("query", new XAttribute("type", "way"));
            Slist.Add(Query);
            XElement HWTag = new XElement("has-kv", new XAttribute("k", "highway"));
            Query.Add(HWTag);
             // One fifth of the data extent on each axis; it becomes the margin around the data.
             double dx = (XmaxD - XminD) / 5;
            double dy = (YmaxD - YminD) / 5;
            // With an extent under 50 units on either axis, no query is sent and zero is returned.
            if(dx < 10 || dy< 10)
            {
                //домов практически нет, улицы не добавлем, чтобы не было "пустых" улиц в увачским и других
                //виде застройки
                ShowInfo("Всего добавлено улиц: ", scount);
                return scount;
            }
            //таблица расширенных координат домов
            float StreetXmin = (float)(XminD - dx);
            float StreetYmin = (float)(YminD - dy);
            // The zone starts one fifth before the data and spans seven fifths, a one-fifth margin
            // on each side; for X from 0 to 500, dx=100 and the zone runs from -100 to 600.
            RectangleF StreetZone = new RectangleF(StreetXmin, StreetYmin, (float)dx * 7, (float)dy * 7);

            // Margin corners are turned back into absolute coordinates, then into degrees;
            // invariant culture keeps a dot as the decimal separator in the query.
            string east = GeoPr.xToLon(XmaxD + XShift + dx).ToString(CultureInfo.InvariantCulture);
            string north = GeoPr.yToLat(YmaxD + YShift + dy).ToString(CultureInfo.InvariantCulture);
            string south = GeoPr.yToLat(YminD + YShift - dy).ToString(CultureInfo.InvariantCulture);
            string west = GeoPr.xToLon(XminD + XShift - dx).ToString(CultureInfo.InvariantCulture);
            // Attribute keys give the box sides: e and w hold longitudes, n and s hold latitudes.
            XElement BBox = new XElement("bbox-query",
                new XAttribute("e", east));
            BBox.SetAttributeValue("n", north);
            BBox.SetAttributeValue("s", south);
            BBox.SetAttributeValue("w", west);
            Query.Add(BBox);
            XElement Union = new XElement("union");
            Slist.Add(Union);
            XElement Item = new XElement("item");
            Union.Add(Item);
            XElement Recurse = new XElement("recurse", new XAttribute("type", "way-node"));
            Union.Add(Recurse);
            Slist.Add(new XElement("print"));
            string Query1 = Slist.ToString();
            byte[] bytes = Encoding.UTF8.GetBytes(Query1);
            var client = new WebClient();
            Stream stream = null;
            int maxLength = 0;
            var addresses = new string[]
            {
                "http://overpass.osm.ch/api/interpreter/",
                "http://overpass.openstreetmap.ie/api/interpreter/",
                "https://overpass.kumi.systems/api/interpreter/"
            };
            // GARTAREX_OVERPASS, when set, names the one server to ask instead of these.
            string server = Environment.GetEnvironmentVariable("GARTAREX_OVERPASS");
            if (!string.IsNullOrEmpty(server)) addresses = new string[] { server };
            // Every endpoint is tried, even after one answers; the longest reply is kept, and
            // failed calls are ignored.
            for (int i = 0; i < addresses.Length; i++)
            {
                try
                {
                    byte[] buffer = client.UploadData(addresses[i], "POST", bytes);
                    if (buffer.Length > maxLength)
                    {
                        maxLength = buffer.Length;
                        stream = new MemoryStream(buffer);
                    }
                }
                catch
                {
                    continue;
                }
            }
            client.Dispose();
            //если нет связи с сервером
            if (stream == null)
            {
                ShowInfo("?Не удалось соединиться с сервером OpenStreetMap", null);
                return 0;
            }

            // The XML is parsed from the kept in-memory buffer; node handling matches the building
            // import and uses the current shift.
            var Doc = XDocument.Load(stream);
            var Pts1 = Doc.Descendants("node")
                .Select(node => new
                {
                    id = long.Parse(node.Attribute("id")
                    .Value),
                    Coord = new PointD(
                        GeoPr.lonToX(
                            double.Parse(node.Attribute("lon")
                                .Value, CultureInfo.InvariantCulture)),
                        GeoPr.latToY(
                            double.Parse(node.Attribute("lat")
                                .Value, CultureInfo.InvariantCulture)))
                }).ToList();
            ShowInfo("Всего узлов: ", Pts1.Count());
            var PtDict = Pts1.ToDictionary(p => p.id,
                p => new PointF((float)(p.Coord.X - XShift), (float)(p.Coord.Y - YShift)));
            // Ways are kept when any tag has key highway; many have no name tag, which leaves an
            // empty name array.
            var ways = Doc.Descendants("way")
                .Where(way => way.Descendants("tag")
                .Where(tag => tag.Attribute("k").Value == "highway")
                .Select(tag => 1).Count() > 0)
                .Select(way => new
                {
                    //Далеко не все обнаруженные улицы имеют название...
                    name = way.Descendants("tag")
                    .Where(tag => tag.Attribute("k").Value == "name")
                    .Select(tag => tag.Attribute("v").Value).ToArray(),
                    Pts = way.Descendants("nd")
                    .Select(nd => PtDict[long.Parse(nd.Attribute("ref").Value)]).ToArray()
                }).ToList();

            foreach (var w in ways)
            {
                // Unnamed roads get a single space as their name.
                string Sname = " ";
                if (w.name.Length > 0)
                    Sname = w.name[0];
                //Остаются точки улицы, попавшие в таблицу координат домов
                PointF[] Pts2 = w.Pts.Where(p => StreetZone.Contains(p)).ToArray();
                if (Pts2.Length > 1)
                {
                    // Roads for which CoinsideWithExistingStreet returns true when given these
                    // points and 3f are not added again.
                    if (CoinsideWithExistingStreet(Pts2, 3f))
                    {
                        continue;
                    }
                    Street C = new Street(Sname, Pts2);
                    // Streets go to the front of GeoList, so any in-order pass over the list
                    // reaches them before the elements already there.
                    GeoList.Insert(0, C);
                    scount++;
                }
            }
            ShowInfo("Всего добавлено улиц: ", scount);
            return scount;
        }
        /// <summary>
        /// Adds the same offset to every geographic element, moving their Coords and also their
        /// outline points, so each element keeps its shape.
        /// </summary>
        public void GeoShift(float dx, float dy)
        {
            foreach(var el1 in GeoList)
            {
                el1.Coords.X += dx;
                el1.Coords.Y += dy;
                if(el1 is Home)
                {
                    Home h = (Home)el1;
                    // The symbol is rebuilt as a 4 by 4 square centred on the moved Coords, not
                    // shifted from its old value.
                    h.SymbolPlan = new RectangleF(h.Coords.X - 2, h.Coords.Y - 2, 4, 4);
                    for(int i=0;i<h.FloorPlan.Length;i++)
                    {
                        h.FloorPlan[i].X += dx;
                        h.FloorPlan[i].Y += dy;
                    }
                }
                if (el1 is Street)
                {
                    Street s = (Street)el1;
                    for (int i = 0; i < s.StreetWayPoints.Length; i++)
                    {
                        s.StreetWayPoints[i].X += dx;
                        s.StreetWayPoints[i].Y += dy;
                    }
                    // Called after all waypoints have moved, so anything it rebuilds from
                    // StreetWayPoints uses the shifted positions.
                    s.StreetPathsRedefine();
                }
            }
        }
    }
}
