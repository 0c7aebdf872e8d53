/*
 * Imports network geometry into the project: pole and house points come from whitespace-separated
 * text files, and cable routes and zone polygons come from KML. Every coordinate is projected
 * through GeoPr after it is initialised from GeoRef, then shifted by XShift/YShift into the local
 * frame that ImportGeoPoints sets on the first text import. Poles and homes therefore have to be
 * loaded before KML routes or zones are matched against them. Route import joins consecutive poles
 * along each route segment with AddCableRun. Zone import runs in two passes: the first collects
 * and prepares the homes and poles inside each polygon, and the second connects them through drop
 * nodes and records a DropCluster.
 */
using System.Xml.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Globalization;

namespace GartaRex
{
	public partial class Project
    {
		/// <summary>
		/// Reads the KML from the dialog when kmlDoc is null, otherwise uses the given document. It
		/// returns the document, or null when the dialog is cancelled or no placemarks are found.
		/// </summary>
		public XDocument ImportTracesFromKML(XDocument kmlDoc = null)
		{
			XNamespace ns = "http://www.opengis.net/kml/2.2";

			if (kmlDoc == null)
				using (OpenFileDialog ofd = new OpenFileDialog())
				{
					ofd.InitialDirectory = ProjectDir;
					ofd.Filter = "Google Earth Files (.kml)|*.kml";
					if (ofd.ShowDialog() == DialogResult.OK)
						kmlDoc = XDocument.Load(ofd.FileName);
					else
					{
						ShowInfo("?Ошибка открытия файла kml", null);
						return null;
					}
				}

			// Only folders whose first name element contains "Трассы", compared without case, are
			// used. Each matching folder gives a list of all Placemark elements below it.
			var tvNodes = (from fld in kmlDoc.Descendants(ns + "Folder") select new { x = fld, folderName = fld.Descendants(ns + "name").First().Value, }).Where(a => a.folderName.IndexOf("Трассы", StringComparison.CurrentCultureIgnoreCase) >= 0).Select(a => a.x.Descendants(ns + "Placemark").ToList());
 //the list of List<XElement> of all KML tvNodes in all Document folders
			List<List<XElement>> lL = tvNodes.ToList();

            List<XElement> kmlTracesPlacemarks = new List<XElement>();					//conctenate all folders in giant xml list of Placemarks
			foreach (var tv in lL)
				kmlTracesPlacemarks.AddRange(tv);

 //list of tuples of traces (name + coords)
			var kmlTraces = (from x in kmlTracesPlacemarks select new{ name =	(from name in x.Descendants(ns + "name") select name.Value).FirstOrDefault(),
																		Pts =	(from coords in x.Descendants(ns + "coordinates") select coords.Value).FirstOrDefault() }).ToList();
			kmlTraces.RemoveAll(x => x.Pts == null);



			ShowInfo("Всего прочитано трасс: ", kmlTraces.Count());
			if (kmlTraces.Count() <= 0)
				return null;

			// Matches only against poles whose type is not "столб", so those poles never receive
			// spans from a route.
			var polesL = GeoList.FindAll(x => (x is Pole && ((Pole)x).type != "столб")).Select(x => (Pole)x).ToList();	//only not poles

			// lonToX/latToY depend on GeoRef, so the projection is re-initialised before any
			// coordinate is converted.
			GeoPr.Init(GeoRef);
			int countOfCrs = 0;
			foreach (var tr in kmlTraces)
			{
				// KML coordinates are space-separated "lon,lat[,alt]" tuples. For example, three
				// tuples give n = 3 and two segments: 0–1 and 1–2.
				string s = tr.Pts.Trim();
				string[] coordsList = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				int n = coordsList.Length;
				if (n < 2)
					continue;

				PointF[] SegEnds = new PointF[2];
				for (int i = 0; i < n - 1; i++)											// tuple of points from trace ( trace = set of segments )
				{
					bool parsed = true;
					for (int k = 0; k <= 1; k++)								// each segment consists of 2 points
					{
						// k = 0 reads the segment start at index i and k = 1 reads its end at i+1,
						// so neighbouring segments share a point.
						string[] sCoord = coordsList[i + k].Trim().Split(',');
						try
						{
							// This is a trial parse. If a tuple fails to parse, the inner loop
							// stops before the projected parse below runs, and the segment is skipped.
							double xt = double.Parse(sCoord[0], NumberFormatInfo.InvariantInfo);
							double yt = double.Parse(sCoord[1], NumberFormatInfo.InvariantInfo);
						}
						catch
						{
							parsed = false;
							break;
						}
						// Subtracting the shift puts route points in the same local frame as the
						// imported poles.
						double x = GeoPr.lonToX(double.Parse(sCoord[0], NumberFormatInfo.InvariantInfo)) - XShift;
						double y = GeoPr.latToY(double.Parse(sCoord[1], NumberFormatInfo.InvariantInfo)) - YShift;
						SegEnds[k] = new PointF((float)x, (float)y);
					}
					if (!parsed)
						continue;

					// Poles within 3 units of the segment are sorted by distance from its start,
					// which gives them in order along the route.
					List<Pole> Pt = polesL.Where(p => MathX.DistanceToSegment(p.Coords, SegEnds[0], SegEnds[1]) < 3)
											.OrderBy(p => MathX.Distance(p.Coords, SegEnds[0])).ToList();
					if (Pt != null && Pt.Count > 1)
					{
						if (MathX.Distance(SegEnds[0], Pt[0].Coords) > 3 || MathX.Distance(SegEnds[1], Pt[Pt.Count - 1].Coords) > 3)		//сообщение о том , что сегмент трассы  не заканчивается на опорах
							logPrint("Сегмент трассы \"" + tr.name + "\" не заканчивается на опорах", null);
						// Links each pole to the next one in that order. For example, sorted poles
						// A, B, C, D give spans A–B, B–C and C–D. Only spans for which AddCableRun
						// returns true are counted.
						for (int k = 0; k < Pt.Count - 1; k++)										//(create sequences)
						{
							Pt[k].OnTrace = true;
							Pt[k + 1].OnTrace = true;
							if (AddCableRun(Pt[k], Pt[k + 1])) countOfCrs++;
						}
					}
					else
						logPrint("Сегмент трассы \"" + tr.name + "\" не привязан к линии опор", null);
				}
			}

			ShowInfo("Всего сгенерировано пролетов: ", countOfCrs);
			return kmlDoc;
		}

		/// <summary>
		/// Uses the same dialog and return rules as ImportTracesFromKML. Folders qualify when their
		/// name contains both "Границ" and "кластер", or contains "Зоны охвата".
		/// </summary>
		public XDocument ImportClustersFromKML(XDocument kmlDoc = null)
		{
			XNamespace ns = "http://www.opengis.net/kml/2.2";
			if (kmlDoc == null)
				using (OpenFileDialog ofd = new OpenFileDialog())
				{
					ofd.InitialDirectory = ProjectDir;
					ofd.Filter = "Google Earth Files (.kml)|*.kml";
					if (ofd.ShowDialog() == DialogResult.OK)
						kmlDoc = XDocument.Load(ofd.FileName);
					else
					{
						ShowInfo("?Ошибка открытия файла kml", null);
						return null;
					}
				}
			var tvNodes = (from fld in kmlDoc.Descendants(ns + "Folder") 
						   select new { x = fld, folderName = fld.Descendants(ns + "name").First().Value, })
						   .Where(a => (a.folderName.IndexOf("Границ", StringComparison.CurrentCultureIgnoreCase) >= 0 && 
							a.folderName.IndexOf("кластер", StringComparison.CurrentCultureIgnoreCase) >= 0) ||
							a.folderName.IndexOf("Зоны охвата", StringComparison.CurrentCultureIgnoreCase) >= 0)
						   .Select(a => a.x.Descendants(ns + "Placemark").ToList());
 //the list of List<XElement> of all KML tvNodes in all Document folders
			List<List<XElement>> lL = tvNodes.ToList();

			List<XElement> kmlClustersPlacemarks = new List<XElement>();					//conctenate all folders in giant xml list of Placemarks
			lL.ForEach(x => kmlClustersPlacemarks.AddRange(x));
 //list of tuples of traces (name + coords)
			var kmlClusters = (from x in kmlClustersPlacemarks
							select new
						   {
							   name = (from name in x.Descendants(ns + "name") select name.Value).FirstOrDefault(),
							   descr = (from descr in x.Descendants(ns + "description") select descr.Value).FirstOrDefault(),
							   Pts = (from coords in x.Descendants(ns + "coordinates") select coords.Value).FirstOrDefault()
						   }).ToList();

			// Placemarks with identical coordinate strings are collapsed to the first one, and those
			// without coordinates are left out. After this every element is distinct, so IndexOf
			// in the loops below returns each zone's own position.
			kmlClusters = (from y in kmlClusters.Where(x => x.Pts != null).GroupBy(x => x.Pts) select y.First()).ToList();

			ShowInfo("Всего прочитано зон охвата: ", kmlClusters.Count());
			if (kmlClusters.Count() <= 0)
				return null;

			GeoPr.Init(GeoRef);
			Dictionary<Home, string> homeCluster = new Dictionary<Home, string>();
			// Every home starts with an empty zone name. The first zone that claims a home keeps
			// it, and later claims are only logged.
			GeoList.ForEach(x => { if (x is Home) homeCluster.Add((Home)x, ""); });					// для проверки принадлежности одного дома нескольким кластерам

			// These parallel arrays are indexed by zone position and carry first-pass results into
			// the second pass. Zones that were skipped leave null entries.
			List<Pole>[] polesToClusters = new List<Pole>[kmlClusters.Count()];
			List<Home>[] homesToClusters = new List<Home>[kmlClusters.Count()];
			List<PointF>[] pointsToClusters = new List<PointF>[kmlClusters.Count()];
			DropNode[] multyNodes = new DropNode[kmlClusters.Count()];

			foreach (var kc in kmlClusters)
			{
				int ind = kmlClusters.IndexOf(kc);
				// Parsing stops at the first tuple that cannot be read, so only the points before
				// it make up the polygon.
				string[] coordsList = kc.Pts.Split(' ');
				int n = coordsList.Length;
				List<PointF> pntL = new List<PointF>();

				for (int k = 0; k < n; k++)
				{
					string[] sCoord = coordsList[k].Split(',');
					try
					{
						double xt = double.Parse(sCoord[0], NumberFormatInfo.InvariantInfo);
						double yt = double.Parse(sCoord[1], NumberFormatInfo.InvariantInfo);
					}
					catch
					{
						break;
					}
					double x = GeoPr.lonToX(double.Parse(sCoord[0], NumberFormatInfo.InvariantInfo)) - XShift;
					double y = GeoPr.latToY(double.Parse(sCoord[1], NumberFormatInfo.InvariantInfo)) - YShift;
					pntL.Add(new PointF((float)x, (float)y));
				}

				// Fewer than three points cannot enclose an area, so the zone is skipped.
				if (pntL.Count < 3)
					continue;

				if (CoinsideWithExistingCluster(pntL, 3f))
					continue;

				// Homes must lie inside the polygon and not be Connected yet. Poles of any type
				// inside the polygon are taken. A zone with no homes or no poles is skipped.
				List<Home> hL = GeoList.Where(h => h is Home && ((Home)h).Inside(pntL) && !((Home)h).Connected).Select(h => (Home)h).ToList();
				List<Pole> p = GeoList.Where(poles => poles is Pole && MathX.Inside(((Pole)poles).Coords, pntL)).Select(poles => (Pole)poles).ToList();
				if (hL == null || hL.Count <= 0 || p == null || p.Count <= 0)
					continue;

				foreach (Home hm in hL)																													// проверка  на то, что дом попал в несколько кластеров и ему назначен первый из них
				{
					if (homeCluster[hm] == "")
						homeCluster[hm] = kc.name;
					else
						logPrint("?Дом '" + hm.name + "'  принадлежит разным кластерам " + homeCluster[hm] + " и ", kc.name);
				}


				// Keeps only the homes this zone claimed first. A zone whose homes were all
				// claimed earlier is skipped.
				hL.RemoveAll(x => homeCluster[x] != kc.name);
				if (hL == null || hL.Count == 0) // если дом попал в такой кластер, который не был добавлен из-за дублирования
					continue;

				// Homes in the zone that share a trimmed name with another home here are flagged
				// multyDwell. For example, two homes both named "12" are both flagged.
				var dmsL = hL.ToList().FindAll(x => hL.Find(y => (y != x && y.name.Trim() == x.name.Trim())) != null);					// find MDU
				if (dmsL != null && dmsL.Count > 0)																					// find MDU
					dmsL.ForEach(x => x.multyDwell = true);																			// find MDU

				// Runs are generated with the full pole list, before the filtering below removes
				// any poles.
				GenerateClusterCableRuns(hL, p);
				GenerateClusterHomeRuns(p, hL);
				DropNode dn = null;
				// The first pole whose descr contains "[М1]" becomes the zone's DropNode. Further
				// marked poles are only logged.
				foreach (Pole pn in p)
					if (pn.descr.IndexOf("[М1]", StringComparison.CurrentCultureIgnoreCase) >= 0)										// there is  MultyNode !!!
					{
						if (dn == null)
							dn = new DropNode(pn);
						else
							logPrint("?Муфта назначена на несколько опор в кластере ", kc.name);
					}
		
				// Poles marked "[М0]" and poles of type "столб" are removed after run generation.
				// They still take part in the runs above but are left out of the second pass.
				p.RemoveAll(x => (x.descr.IndexOf("[М0]", StringComparison.CurrentCultureIgnoreCase) >= 0 || x.type == "столб"));	// обязательная эстетическая правка сегментов для внешнего и пакетного планировщиков ( сделана в ConnectHomesUW)
				polesToClusters[ind] = p.ToList();
				homesToClusters[ind] = hL.ToList();
				pointsToClusters[ind] = pntL.ToList();
				multyNodes[ind] = dn;
			}

			Dictionary<Pole, int> poleCluster = new Dictionary<Pole, int>();						// belonging poles to drop clusters
			GeoList.ForEach(x => { if (x is Pole) poleCluster.Add(x as Pole, 0); });

			int numberOfDrops = 0;
			// The second pass runs in the same zone order. Zones skipped in the first pass have
			// null lists and are passed over here.
			foreach (var kc in kmlClusters)
			{
				int ind = kmlClusters.IndexOf(kc);
				List<Pole> poles = polesToClusters[ind];
				List<Home> homes = homesToClusters[ind];
				List<PointF> pntL = pointsToClusters[ind];
				DropNode dn = multyNodes[ind];

				if (!((poles == null || poles.Count == 0) || (homes == null || homes.Count == 0)))
				{
					// Without a marked pole, ConnectHomesUW is called with a null node and true.
					// Otherwise it gets the marked node and false.
					if (dn == null)
						dn = ConnectHomesUW(homes, poles, null, true);
					else
						dn = ConnectHomesUW(homes, poles, dn, false);
					// Once NumberOfConnected reaches 300 in the demo mode, a message is shown and
					// all remaining zones are left unprocessed.
					if (DemoVersion && NumberOfConnected >= 300)
					{
						MessageBox.Show("        Достигнут предел числа подключений (300) для версии лайт.\n" +
							"  Для приобретения полной версии обратитесь в компанию Сетьпроект:\n" +
							"                    email: sales@vendor.example" +
							"   тел:+7(000)000-00-00", "Ошибка");
						break;
					}

					if (dn != null)
					{
						// A zone produces a drop cluster only when ConnectHomesUW returns a node.
						// The rebuilt node takes the zone's name and description, and a
						// DropCluster built from the original polygon is linked to it and added to
						// NetList.
						dn = RebuildDropNode(dn, null);
						dn.descr = kc.name + " " + kc.descr;
						dn.Update();
						numberOfDrops++;

						DropCluster dC = new DropCluster(pntL);									//исходные координаты полигона
						dC.name = kc.name;
						dC.descr = kc.descr;
						dn.dropCluster = dC;
						NetList.Add(dC);

						// Each of the zone's poles is recorded against the zone's number (index + 1)
						// in poleCluster. Poles in no drop cluster keep 0, the value that
						// GenerateInterClusterCableRuns joins to any zone.
						poles.ForEach(x => poleCluster[x] = kmlClusters.IndexOf(kc) + 1);
					}
				}
			}

			ShowInfo("Всего сгенерировано дроп-кластеров: ", numberOfDrops);
			GenerateInterClusterCableRuns(poleCluster);
			return kmlDoc;
		}

		/// <summary>
		/// Poles that CoinsideWithExistingElem reports as matching within PolePositionPrecision are
		/// skipped. CreatePoleCrList runs only if at least one pole was added.
		/// </summary>
		public void ImportPolesFromTXT()
		{
			var tPol = ImportGeoPoints("Выберите файл с координатами опор");

			int countOfPoles = 0;
			if (tPol != null && tPol.Count >= 0)
			{
				foreach (GeoPoint el in tPol)
				{
					var pl = new Pole((float)el.x, (float)el.y);
					pl.name = el.name;
					if (!CoinsideWithExistingElem(pl, Params.PolePositionPrecision))
					{
						GeoList.Add(pl);
						countOfPoles++;
					}
				}
				NumberOfPoles = GeoList.FindAll(el => el is Pole).Count;
			}

			if (countOfPoles > 0)
				CreatePoleCrList();
		}

		public void ImportHomesFromTXT()
		{
			var tPol = ImportGeoPoints("Выберите файл с координатами домов");

			if (tPol != null && tPol.Count >= 0)
			{
				foreach (GeoPoint el in tPol)
				{
					Home hm = new Home((float)el.x, (float)el.y);
					hm.name = el.name;
					if (!CoinsideWithExistingElem(hm, Params.HomePositionPrecision))
						GeoList.Add(hm);
				}
				NumberOfHomes = GeoList.FindAll(el => el is Home).Count;
			}
		}

		/// <summary>
		/// Returns null on a cancelled dialog or when the spread check fails. Otherwise it returns
		/// the points shifted into the local frame, and it widens the project's display bounds as a
		/// side effect.
		/// </summary>
		public List<GeoPoint> ImportGeoPoints(string Title)
		{
			double Xmin_ = Params.INFINITY;
			double Xmax_ = -Params.INFINITY;
			double Ymin_ = Params.INFINITY;
			double Ymax_ = -Params.INFINITY;

			List<GeoPoint> tmpPntList = new List<GeoPoint>();
			GeoPr.Init(GeoRef);
                        System.IO.StreamReader file;
			using (OpenFileDialog ofd = new OpenFileDialog())
			{
				ofd.InitialDirectory = Environment.CurrentDirectory;
				ofd.Title = Title;
				if (ofd.ShowDialog() == DialogResult.OK)
					file = new StreamReader(ofd.FileName);
				else
					return null;
			}

			string line;
			using (file)
			while ((line = file.ReadLine()) != null)
			{
				// Each line is "lat lon [name]". The split is limited to three parts, so a name
				// keeps its inner spaces: "55.7 37.6 House 12" gives the name "House 12". A blank
				// line ends reading.
				string[] data = line.Split(new char[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
				if (data.Count() <= 0)					// end of list
					break;

				// A longitude above 360 is not a real value, so GeoRef is treated as unset and
				// taken from the first line read.
				if (GeoRef.X > 360)							//if GeoRef is  not initiated
				{
					double longS = double.Parse(data[1], NumberFormatInfo.InvariantInfo);
					double latS = double.Parse(data[0], NumberFormatInfo.InvariantInfo);
					GeoRef = new PointD(longS, latS);
					GeoPr.Init(GeoRef);
				}

				double x1 = GeoPr.lonToX(double.Parse(data[1], NumberFormatInfo.InvariantInfo));			// longitude	(60...200)
				double y1 = GeoPr.latToY(double.Parse(data[0], NumberFormatInfo.InvariantInfo));			// latitude		(34...120 for Asia)
				string ss = data.Length > 2 ? data[2] : "";

				tmpPntList.Add(new GeoPoint(x1, y1, ss));
				Xmin_ = Math.Min(Xmin_, x1);
				Xmax_ = Math.Max(Xmax_, x1);
				Ymin_ = Math.Min(Ymin_, y1);
				Ymax_ = Math.Max(Ymax_, y1);
			}

			// The rectangle joins the current display bounds with the new points. Its diagonal is
			// truncated to whole thousands, so 10999 passes as 10 and 11000 fails as 11.
			float Xwin_1 = (float)Math.Min(XminD, Xmin_ - XShift);
			float Xwin_2 = (float)Math.Max(XmaxD, Xmax_ - XShift);
			float Ywin_1 = (float)Math.Min(YminD, Ymin_ - YShift);
			float Ywin_2 = (float)Math.Max(YmaxD, Ymax_ - YShift);
			int distBetwPnts = (int)MathX.Distance(new PointF(Xwin_1, Ywin_1), new PointF(Xwin_2, Ywin_2)) / 1000;
			if (distBetwPnts > 10)									// is allowed 10km difference between far points
			{
				logPrint("?Ошибка импорта.  Большой разброс координат ", distBetwPnts.ToString() + "км");
				return null;
			}

			// An empty window means nothing has been imported yet. The shift is then set to the
			// minimum, so new x values from 5000 to 5800 become 0 to 800.
			if (XmaxD <= XminD)						// if no nodes inside -> initialize window by first read point
			{
				XShift = Xmin_;
				YShift = Ymin_;
				XminD = 0;
				XmaxD = Xmax_ - XShift;
				YminD = 0;
				YmaxD = Ymax_ - YShift;
			}
			else
			{
				XminD = Math.Min(XminD, Xmin_ - XShift);
				YminD = Math.Min(YminD, Ymin_ - YShift);
				XmaxD = Math.Max(XmaxD, Xmax_ - XShift);
				YmaxD = Math.Max(YmaxD, Ymax_ - YShift);
			}


			Xmin = (float)XminD;										// float - для ускорения рендеринга
			Ymin = (float)YminD;
			Xmax = (float)XmaxD;
			Ymax = (float)YmaxD;
			ZoneArea = new RectangleF(Xmin, Ymin, Xmax - Xmin, Ymax - Ymin);
			Xwin1 = Xmin;
			Xwin2 = Xmax;
			Ywin1 = Ymin;
			Ywin2 = Ymax;
			// Points are shifted only after XShift/YShift are final, which keeps the first import
			// anchored at zero.
			var lTmp = new List<GeoPoint>();
			foreach (GeoPoint vg in tmpPntList)
				lTmp.Add(new GeoPoint(vg.x - XShift, vg.y - YShift, vg.name));
			return lTmp;
		}

		public void ImportTracesFromTXT()
		{
			var trList = ImportSetOfGeoPolylines("Выберите файл с кабельными трассами");
			if (trList == null || trList.Count <= 0) return;
			// Matches against poles that are not of type "столб", as in the KML route import, but
			// with a 4-unit tolerance to the segment.
			var polesL = GeoList.FindAll(x => (x is Pole && ((Pole)x).type != "столб")).Select(x => (Pole)x).ToList();			//only poles

			int countOfCrs = 0;
			foreach (List<PointF> path in trList)
			{
				int n = path.Count;
				if (n < 2)
					continue;

				PointF[] SegEnds = new PointF[2];
				for (int i = 0; i < n - 1; ++i)														// кортеж точек
				{
					var PtL = polesL.Where(p => MathX.DistanceToSegment(p.Coords, path[i], path[i + 1]) < 4)
											.OrderBy(p => MathX.Distance(p.Coords, path[i])).ToList();
					// For each segment, the poles near it are sorted from its start and joined
					// consecutively with AddCableRun. Ends more than 3 units from a pole are
					// logged.
					if (PtL != null && PtL.Count > 1)																// если найдены опоры , привязанные к текущему сегменту
					{
						if (MathX.Distance(path[i], PtL[0].Coords) > 3 || MathX.Distance(path[i + 1], PtL[PtL.Count - 1].Coords) > 3)		//сообщение о том , что сегмент трассы  не заканчивается на опорах
							logPrint("Сегмент трассы не заканчивается на опорах", null);
						for (int k = 0; k < PtL.Count - 1; k++)										//(create sequences)			for( each sequence of points that belongs to the same path i)
						{
							PtL[k].OnTrace = true;
							PtL[k + 1].OnTrace = true;
							if (AddCableRun(PtL[k], PtL[k + 1])) countOfCrs++;
						}
					}
					else
						logPrint("Сегмент трассы  не привязан к линии опор", null);
				}
			}

			ShowInfo("Всего сгенерировано пролетов: ", countOfCrs);
		}

		/// <summary>
		/// Follows the same window and shift rules as ImportGeoPoints, but lines are split only on
		/// spaces, names are ignored, GeoRef is never initialised from the file, and points are
		/// returned as PointF.
		/// </summary>
		public List<PointF> ImportSetOfGeoPoints(string Title)
		{
			double Xmin_ = Params.INFINITY;
			double Xmax_ = -Params.INFINITY;
			double Ymin_ = Params.INFINITY;
			double Ymax_ = -Params.INFINITY;

			List<PointD> tmpPntList = new List<PointD>();
			GeoPr.Init(GeoRef);
                        System.IO.StreamReader file;
			using (OpenFileDialog ofd = new OpenFileDialog())
			{
				ofd.InitialDirectory = Environment.CurrentDirectory;
				ofd.Title = Title;
				if (ofd.ShowDialog() == DialogResult.OK)
					file = new StreamReader(ofd.FileName);
				else
					return null;
			}

			string line;
			using (file)
			while ((line = file.ReadLine()) != null)
			{
				string[] data = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (data.Count() <= 0)					// end of list
					break;
				double x1 = GeoPr.lonToX(double.Parse(data[1], NumberFormatInfo.InvariantInfo));			// longitude	(60...200)
				double y1 = GeoPr.latToY(double.Parse(data[0], NumberFormatInfo.InvariantInfo));			// latitude		(34...120 for Asia)

				tmpPntList.Add(new PointD(x1, y1));
				Xmin_ = Math.Min(Xmin_, x1);
				Xmax_ = Math.Max(Xmax_, x1);
				Ymin_ = Math.Min(Ymin_, y1);
				Ymax_ = Math.Max(Ymax_, y1);
			}

			float Xwin_1 = (float)Math.Min(XminD, Xmin_ - XShift);
			float Xwin_2 = (float)Math.Max(XmaxD, Xmax_ - XShift);
			float Ywin_1 = (float)Math.Min(YminD, Ymin_ - YShift);
			float Ywin_2 = (float)Math.Max(YmaxD, Ymax_ - YShift);
			int distBetwPnts = (int)MathX.Distance(new PointF(Xwin_1, Ywin_1), new PointF(Xwin_2, Ywin_2)) / 1000;
			if (distBetwPnts > 10)									// is allowed 10km difference between far points
			{
				logPrint("?Ошибка импорта.  Большой разброс координат ", distBetwPnts.ToString() + "км");
				return null;
			}

			if (XmaxD <= XminD)						// if no nodes inside -> initialize window by first read point
			{
				XShift = Xmin_;
				YShift = Ymin_;
				XminD = 0;
				XmaxD = Xmax_ - XShift;
				YminD = 0;
				YmaxD = Ymax_ - YShift;
			}
			else
			{
				XminD = Math.Min(XminD, Xmin_ - XShift);
				YminD = Math.Min(YminD, Ymin_ - YShift);
				XmaxD = Math.Max(XmaxD, Xmax_ - XShift);
				YmaxD = Math.Max(YmaxD, Ymax_ - YShift);
			}


			Xmin = (float)XminD;										// float - для ускорения рендеринга
			Ymin = (float)YminD;
			Xmax = (float)XmaxD;
			Ymax = (float)YmaxD;
			ZoneArea = new RectangleF(Xmin, Ymin, Xmax - Xmin, Ymax - Ymin);
			Xwin1 = Xmin;
			Xwin2 = Xmax;
			Ywin1 = Ymin;
			Ywin2 = Ymax;
			var lTmp = new List<PointF>();
			foreach (PointD el in tmpPntList)
			{
				lTmp.Add(new PointF((float)(el.X - XShift), (float)(el.Y - YShift)));
			}
			return lTmp;
		}
	
	}
}
