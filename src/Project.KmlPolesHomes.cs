/*
 * Imports utility poles and buildings from KML placemark folders into the shared GeoList and grows
 * the project's local coordinate frame to fit them. Both import methods follow the same path. They
 * take a supplied document or ask the user for one, gather placemarks from folders whose name
 * contains a keyword, and drop exact duplicate coordinate strings. They then project longitude and
 * latitude to metres through GeoPr, which is initialised at GeoRef, and reject the batch if the
 * combined extent exceeds 10 km. After that they update the extent fields, merge near points with
 * CleanGeoElems, shift the points into the local frame and add only those not already present. The
 * remaining methods are proximity tests against existing elements, used here or elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace GartaRex
{
    public partial class Project
    {
       #region ImportTP

        /// <summary>
        /// Returns the document that was read. It returns null when the user cancels the dialog,
        /// when no pole placemarks are found or when the spread is too large, and in each of these
        /// cases GeoList and the extent fields are left untouched.
        /// </summary>
        public XDocument ImportPolesFromKML(XDocument kmlDoc = null)
        {
            XNamespace ns = "http://www.opengis.net/kml/2.2";
            if (kmlDoc == null)
            {
                using (OpenFileDialog openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.InitialDirectory = ProjectDir;
                    openFileDialog.Filter = "Google Earth Files (.kml)|*.kml";
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                        kmlDoc = XDocument.Load(openFileDialog.FileName);
                    else
                    {
                        ShowInfo("?Ошибка открытия файла kml");
                        return null;
                    }
                }
            }
            // Descendants also reaches nested folders, so one placemark can be collected from
            // several matching folders. The GroupBy on coordinates below removes those repeats.
            var polefolder = kmlDoc.Descendants(ns + "Folder")
                .Select(x => new { x, folderName = x.Descendants(ns + "name").First().Value })
                .Where(a => (a.folderName.IndexOf("опоры", StringComparison.CurrentCultureIgnoreCase) >= 0))
                .Select(a => a.x.Descendants(ns + "Placemark").ToList()).ToList();

            var kmlPolePlacemarks = new List<XElement>();
            polefolder.ForEach(x => kmlPolePlacemarks.AddRange(x));
            var kmlPoles = kmlPolePlacemarks.Select(x => new
            {
                name = x.Descendants(ns + "name").Select(name => name.Value).FirstOrDefault(),
                descr = x.Descendants(ns + "description").Select(desc => desc.Value).FirstOrDefault(),
                Pts = x.Descendants(ns + "coordinates").Select(coords => coords.Value).FirstOrDefault()
            }
            ).ToList();
            // Duplicates are detected by the exact coordinate text, so "30.1,59.9" and
            // "30.10,59.9" count as different points. Placemarks with no coordinates are left out.
            kmlPoles = kmlPoles.Where(x => x.Pts != null).GroupBy(x => x.Pts).Select(y => y.First()).ToList();
            ShowInfo("Всего прочитано опор: ", kmlPoles.Count);
            if (kmlPoles.Count <= 0)
            {
                return null;
            }
            // A value above 360 cannot be a longitude and marks an unset reference point. The
            // first placemark then becomes the origin of the projection for this and all later
            // imports.
            if (GeoRef.X > 360)
            {
                // KML coordinates are "lon,lat[,alt]", and invariant culture keeps the decimal
                // point from being read as a separator.
                string[] uv = kmlPoles[0].Pts.Split(new char[1] { ',' });
                double lon = double.Parse(uv[0], System.Globalization.CultureInfo.InvariantCulture);
                double lat = double.Parse(uv[1], System.Globalization.CultureInfo.InvariantCulture);
                GeoRef = new PointD(lon, lat);
            }
            GeoPr.Init(GeoRef);
            // These bounds are in projected metres before XShift/YShift are subtracted.
            double Xminkoord = Params.INFINITY;
            double Xmaxkoord = -Params.INFINITY;
            double Yminkoord = Params.INFINITY;
            double Ymaxkoord = -Params.INFINITY;

            var ImportedGeoList = new List<Pole>();
            int n = 0;
            foreach (var sPoint  in kmlPoles)
            {
                string[] uv = sPoint.Pts.Split(new char[1] { ',' });
                double X =  GeoPr.lonToX(double.Parse(uv[0], System.Globalization.CultureInfo.InvariantCulture));
                double Y = GeoPr.latToY(double.Parse(uv[1], System.Globalization.CultureInfo.InvariantCulture));
                var ImportedGeoElement = new Pole((float)X, (float)Y);

                // Only unnamed placemarks advance n, so they are named "оX1", "оX2" and so on in
                // file order, regardless of how many named ones lie between them.
                if (sPoint.name==null||sPoint.name==""||sPoint.name== "Метка без названия") { n++; ImportedGeoElement.name = "оX" + n; }
                else
                    ImportedGeoElement.name = sPoint.name;
                if(sPoint.descr==null)
                     ImportedGeoElement.descr ="";
                else
                    ImportedGeoElement.descr = sPoint.descr;

                ImportedGeoList.Add(ImportedGeoElement);

                Xminkoord = Math.Min(Xminkoord, X);
                Xmaxkoord = Math.Max(Xmaxkoord, X);
                Yminkoord = Math.Min(Yminkoord, Y);
                Ymaxkoord = Math.Max(Ymaxkoord, Y);
            }
            // A trial extent combining the existing area with the new points is built first, so
            // the spread check runs before any project state changes.
            float Xminnew = (float)Math.Min(XminD, Xminkoord - XShift);
            float Xmaxnew = (float)Math.Max(XmaxD, Xmaxkoord - XShift);
            float Yminnew = (float)Math.Min(YminD, Yminkoord - YShift);
            float Ymaxnew = (float)Math.Max(YmaxD, Ymaxkoord - YShift);
            // The cast applies to the diagonal before the integer division, so it truncates. A 10
            // 999 m diagonal gives 10 and passes, while 11 000 m gives 11 and aborts the import.
            int S = (int)MathX.Distance(new PointF(Xminnew, Yminnew), new PointF(Xmaxnew, Ymaxnew)) / 1000;
            if (S > 10)
            {
                logPrint("?Ошибка импорта опор. Большой разброс координат ", S.ToString()+"км");
                return null;
            }
            // An empty extent means no elements yet, so the origin moves to the lower-left corner
            // of the new points and local coordinates start at 0. Otherwise XShift/YShift stay
            // fixed, so elements already in GeoList keep valid coordinates and the extent only
            // grows.
            if (XmaxD <= XminD)
            {
                XShift = Xminkoord;
                YShift = Yminkoord;
                XminD = 0;
                XmaxD = Xmaxkoord - XShift;
                YminD = 0;
                YmaxD = Ymaxkoord - YShift;
            }
            else
            {
                XminD = Math.Min(XminD, Xminkoord - XShift);
                YminD = Math.Min(YminD, Yminkoord - YShift);
                XmaxD = Math.Max(XmaxD, Xmaxkoord - XShift);
                YmaxD = Math.Max(YmaxD, Ymaxkoord - YShift);
            }

            // The view window is reset to the whole enlarged area.
            Xmin = (float)XminD;
            Ymin = (float)YminD;
            Xmax = (float)XmaxD;
            Ymax = (float)YmaxD;
            ZoneArea = new RectangleF(Xmin, Ymin, Xmax - Xmin, Ymax - Ymin);
            Xwin1 = Xmin;
            Xwin2 = Xmax;
            Ywin1 = Ymin;
            Ywin2 = Ymax;

            // Merging runs on unshifted coordinates, which is fine because a uniform shift does
            // not change distances.
            ImportedGeoList = CleanGeoElems(ImportedGeoList, Params.PolePositionPrecision);
            int ins = 0;
            foreach (Pole pole in ImportedGeoList)
            {
                pole.Coords.X = (float)(pole.Coords.X - XShift);
                pole.Coords.Y = (float)(pole.Coords.Y - YShift);
                // Both the Cyrillic and the Latin first letter are accepted. After a merge the
                // joined name starts with the first merged name, so that name decides the type.
                if (pole.name.StartsWith("с", StringComparison.CurrentCultureIgnoreCase) || pole.name.StartsWith("c", StringComparison.CurrentCultureIgnoreCase))
                    pole.type = "столб";
                else pole.type = "опора";

                // GeoList already contains poles added earlier in this loop, so a later imported
                // pole is also tested against them.
                if (CoinsideWithExistingElem<Pole>(pole, Params.PolePositionPrecision))
                {
                }
                else
                {
                    GeoList.Add(pole);
                    ins++;
                }
             }
            // The pole list derived from GeoList is rebuilt only when at least one pole was added.
            if (ins > 0)
                CreatePoleCrList();
            ShowInfo("Всего добавлено опор: ", ins);
            // The count is taken over the whole GeoList, not just this import.
            NumberOfPoles = GeoList.FindAll(el => el is Pole).Count();
            return kmlDoc;

        }
        /// <summary>
        /// Returns true if any element of type T, including subclasses, in GeoList lies strictly
        /// closer than Tolerance to p. This includes p itself if it is already in the list.
        /// </summary>
        public bool CoinsideWithExistingElem<T>(T p, float Tolerance = 3) where T : GeoElement
        {
            return GeoList.Find(x => ((x is T) && (x as T).Coords.Distance(p.Coords) < Tolerance)) != null;
        }

        /// <summary>
        /// Clusters whose wrapping polygon has fewer than three points are skipped. The geometric
        /// comparison is delegated to MathX.coinsidePolyline, and the method returns on the first
        /// match.
        /// </summary>
        public bool CoinsideWithExistingCluster(List<PointF> polygon, float Tolerance = 3)
        {
            foreach (NetElement el in NetList)
                if (el is DropCluster)
                {
                    DropCluster db = (DropCluster)el;
                    if (db.WrappingPolygon == null || db.WrappingPolygon.Count() < 3)
                        continue;
                    if (MathX.coinsidePolyline(polygon.ToArray(), db.WrappingPolygon, Tolerance))
                        return true;
                }
            return false;
        }
        /// <summary>
        /// Returns true as soon as one street's way points match the polyline within Tolerance
        /// according to MathX.coinsidePolyline.
        /// </summary>
        public bool CoinsideWithExistingStreet(PointF[] polyline, float Tolerance = 3)
        {
            foreach (GeoElement el in GeoList)
                if (el is Street)
                {
                    Street str = (Street)el;
                    if (MathX.coinsidePolyline(polyline, str.StreetWayPoints, Tolerance))
                        return true;
                }
            return false;
        }
        /// <summary>
        /// Mutates and returns the given list. Each pass finds the first element that has
        /// neighbours closer than Tolerance and moves it to the mean position of itself and those
        /// neighbours, joining names with "-" and descriptions with ", ". It then removes the
        /// neighbours and starts a new pass. Neighbours are not taken transitively: with tolerance
        /// 3, the points (0,0), (2,0) and (4,0) first merge (0,0) and (2,0) into (1,0). The next
        /// pass finds (1,0) and (4,0) exactly 3 apart, which is not less than 3, so the loop stops.
        /// </summary>
        public List<T> CleanGeoElems<T>(List<T> geoElemList, float Tolerance = 3) where T : GeoElement
        {
            List<T> CleanGeoElemList = new List<T>();
            List<T> nearT;
            do
            {
                nearT = new List<T>();
                foreach (T p0 in geoElemList)
                {
                    // Every member of the list is compared with p0 on each outer step, so a pass
                    // costs quadratic time.
                    nearT = geoElemList.Where(p => (p != p0 && p.Coords.Distance(p0.Coords) < Tolerance)).ToList();
                    if (nearT != null && nearT.Count > 0)
                    {
                        // Each coordinate is divided by N as it is added, which gives the mean.
                        // For (0,0) and (2,0), N = 2 and X = 0/2 + 2/2 = 1.
                        int N = nearT.Count + 1;
                        float X = p0.Coords.X / N;
                        float Y = p0.Coords.Y / N;
                        string name = p0.name;
                        string descr = p0.descr;
                        foreach (T near in nearT)
                        {
                            X += near.Coords.X / N;
                            Y += near.Coords.Y / N;
                            // The separator is added whenever the accumulated text is non-empty,
                            // even if the neighbour's text is empty. For example, "a" joined with
                            // "" gives "a-".
                            if (name != "") name += "-";
                            if (near.name != "") name += near.name;
                            if (descr != "") descr += ", ";
                            if (near.descr != "") descr += near.descr;
                        }
                        p0.SetCoords(X, Y);
                        p0.name = name;
                        p0.descr = descr;
                        logPrint("?Близкие элементы заменены на один ", name);
                        nearT.ForEach(pr => geoElemList.Remove(pr));
                        CleanGeoElemList.AddRange(nearT);

                        // The list was just changed, and continuing the foreach would throw.
                        // Leaving and rescanning from the start is therefore required.
                        break;
                    }
                }
            }
            while (nearT != null && nearT.Count > 0);
            CleanGeoElemList.ForEach(pr => geoElemList.Remove(pr));
            return geoElemList;
        }

        /// <summary>
        /// Logs every pair of poles closer than 3 m and returns whether any pair exists. The
        /// IndexOf comparison keeps each unordered pair once and excludes an element paired with
        /// itself. With IndexOf inside the pair filter, the cost grows roughly with the cube of the
        /// list size.
        /// </summary>
        public bool CheckCoinsidingPoles(List<Pole> poleList)
        {
            var closePairs = poleList.SelectMany(x => poleList, (x, y) => new { x, y }).
           Where(a => (poleList.IndexOf(a.y) > poleList.IndexOf(a.x) && a.x.Coords.Distance(a.y.Coords) < 3)).
           Select(a => new Tuple<string, string>(a.x.name, a.y.name)).
           ToList();
            foreach (var a in closePairs)
            {
                logPrint("?Очень близкие опоры ", a);
            }
            return (closePairs != null && closePairs.Count > 0);
        }

        #endregion

        #region ImportHome
        /// <summary>
        /// Mirrors the pole import, with these differences: Home elements, folders matched by the
        /// house keyword and HomePositionPrecision as the tolerance. Unnamed placemarks are named
        /// "X1", "X2" and so on. The original longitude and latitude are stored on each home, and
        /// apartment and subscriber totals are recomputed at the end. It returns null in the same
        /// cases as the pole import.
        /// </summary>
        public XDocument ImportHomesFromKML(XDocument kmlDoc = null)
        {
            XNamespace ns = "http://www.opengis.net/kml/2.2";
            if (kmlDoc == null)
            {
                using (OpenFileDialog openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.InitialDirectory = ProjectDir;
                    openFileDialog.Filter = "Google Earth Files (.kml)|*.kml";
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                        kmlDoc = XDocument.Load(openFileDialog.FileName);
                    else
                    {
                        ShowInfo("?Error open kml file");
                        return null;
                    }
                }
            }
            var homefolder = kmlDoc.Descendants(ns + "Folder")
                .Select(x => new { x, folderName = x.Descendants(ns + "name").First().Value })
                .Where(a => (a.folderName.IndexOf("дома", StringComparison.CurrentCultureIgnoreCase) >= 0))
                .Select(a => a.x.Descendants(ns + "Placemark").ToList()).ToList();

            var kmlHomePlacemarks = new List<XElement>();
            homefolder.ForEach(x => kmlHomePlacemarks.AddRange(x));
            // numapt is always 1 here, so each imported home starts with one apartment.
            var kmlHomes = kmlHomePlacemarks.Select(x => new
            {
                numapt = 1,
                name = x.Descendants(ns + "name").Select(name => name.Value).FirstOrDefault(),
                descr = x.Descendants(ns + "description").Select(desc => desc.Value).FirstOrDefault(),
                Pts = x.Descendants(ns + "coordinates").Select(coords => coords.Value).FirstOrDefault()
            }
            ).ToList();
            kmlHomes = kmlHomes.Where(x => x.Pts != null).GroupBy(x => x.Pts).Select(y => y.First()).ToList();
            ShowInfo("Всего прочитано домов: ", kmlHomes.Count());
            if (kmlHomes.Count() <= 0)
            {
                return null;
            }
            if (GeoRef.X > 360)
            {

                string[] uv = kmlHomes[0].Pts.Split(new char[1] { ',' });
                double lon = double.Parse(uv[0], System.Globalization.CultureInfo.InvariantCulture);
                double lat = double.Parse(uv[1], System.Globalization.CultureInfo.InvariantCulture);
                GeoRef = new PointD(lon, lat);
            }
            GeoPr.Init(GeoRef);
            double Xminkoord = Params.INFINITY;
            double Xmaxkoord = -Params.INFINITY;
            double Yminkoord = Params.INFINITY;
            double Ymaxkoord = -Params.INFINITY;

            var ImportedGeoList = new List<Home>();
            int n = 0;
            foreach (var sPoint in kmlHomes)
            {
                int numapt = sPoint.numapt > 1 ? sPoint.numapt : 1;
                string[] uv = sPoint.Pts.Split(new char[1] { ',' });
                double lonsPoint = double.Parse(uv[0], System.Globalization.CultureInfo.InvariantCulture);
                double latsPoint = double.Parse(uv[1], System.Globalization.CultureInfo.InvariantCulture);
                double X = GeoPr.lonToX(double.Parse(uv[0], System.Globalization.CultureInfo.InvariantCulture));
                double Y = GeoPr.latToY(double.Parse(uv[1], System.Globalization.CultureInfo.InvariantCulture));
                var ImportedGeoElement = new Home((float)X, (float)Y, numapt);
                ImportedGeoElement.SetGeoCoords(lonsPoint, latsPoint);

                if (sPoint.name == null || sPoint.name == "" || sPoint.name == "Метка без названия") { n++; ImportedGeoElement.name = "X" + n; }
                else
                    ImportedGeoElement.name = sPoint.name;
                // Unlike the pole description, the address is left null when the placemark has no
                // description.
                ImportedGeoElement.Address = sPoint.descr;
                ImportedGeoList.Add(ImportedGeoElement);

                Xminkoord = Math.Min(Xminkoord, X);
                Xmaxkoord = Math.Max(Xmaxkoord, X);
                Yminkoord = Math.Min(Yminkoord, Y);
                Ymaxkoord = Math.Max(Ymaxkoord, Y);


            }
            float Xminnew = (float)Math.Min(XminD, Xminkoord - XShift);
            float Xmaxnew = (float)Math.Max(XmaxD, Xmaxkoord - XShift);
            float Yminnew = (float)Math.Min(YminD, Yminkoord - YShift);
            float Ymaxnew = (float)Math.Max(YmaxD, Ymaxkoord - YShift);
            int S = (int)MathX.Distance(new PointF(Xminnew, Yminnew), new PointF(Xmaxnew, Ymaxnew)) / 1000;
            if (S > 10)
            {
                logPrint("?Ошибка импорта домов. Большой разброс координат ", S.ToString()+"км");
                return null;
            }
            if (XmaxD <= XminD)
            {
                XShift = Xminkoord;
                YShift = Yminkoord;
                XminD = 0;
                XmaxD = Xmaxkoord - XShift;
                YminD = 0;
                YmaxD = Ymaxkoord - YShift;
            }
            else
            {
                XminD = Math.Min(XminD, Xminkoord - XShift);
                YminD = Math.Min(YminD, Yminkoord - YShift);
                XmaxD = Math.Max(XmaxD, Xmaxkoord - XShift);
                YmaxD = Math.Max(YmaxD, Ymaxkoord - YShift);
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

            ImportedGeoList = CleanGeoElems(ImportedGeoList, Params.HomePositionPrecision);
            int ins = 0;
            foreach (Home home in ImportedGeoList)
            {
                // SetCoords is used instead of assigning the coordinate fields directly.
                home.SetCoords((float)(home.Coords.X - XShift), (float)(home.Coords.Y - YShift));
                // Homes are tested only against other homes, so a home at a pole's position is
                // still added.
                if (CoinsideWithExistingElem<Home>(home, Params.HomePositionPrecision))
                {
                }
                else
                {
                    GeoList.Add(home);
                    ins++;
                }
             }
            ShowInfo("Всего добавлено домов: ", ins);
            NumberOfHomes = GeoList.FindAll(el => el is Home).Count();
            // The totals are summed over every home in GeoList, including homes from earlier
            // imports.
            NumberOfAppartment = GeoList.FindAll(el => el is Home).Select(el => (el as Home).NumberOfAppartments).Sum();
            NumberOfSubscribers = GeoList.FindAll(el => el is Home).Select(el => (el as Home).NumberOfSubscribers).Sum();

            return kmlDoc;
        }
        #endregion
    }
}
