/*
 * Holds the core editing operations of a Project. These cover setup, statistics, layered drawing,
 * selection, adding and removing homes, poles and network nodes, and automatic generation of cable
 * runs between poles. Geographic items live in GeoList and network items in NetList. Selection is
 * tracked by SelectedElements together with SelectedIndex: the add methods set SelectedIndex to 1
 * for the single new item, and single-item removal sets it to -1. Generated runs are added to
 * NetList and registered through AddPoleCrList, and PolesDist is reset to null whenever new runs
 * are added.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace GartaRex
{
	public partial class Project
	{
		/// <summary>
		/// Stores the callbacks and graphics, stamps the project with the running programVersion
		/// and switches on a default set of view layers. Streets, homes, poles, home runs and
		/// distribution cables are not switched on here.
		/// </summary>
		public Project(ShowInfoProc ShI, ShowInfoProc logPr, geoInit geoI, Graphics gr, string culture = "")
		{
			ShowInfo = ShI;
			projectProgramVersion = programVersion;
			logPrint = logPr;
			// A non-empty culture argument overrides the default, while a null or empty one keeps
			// ru-RU.
			projectCulture = "ru-RU"; if (!string.IsNullOrEmpty(culture)) projectCulture = culture; // russian language as default
			geoInitialize = geoI;
			Graph = gr;
			GeoPr = new GeoProj(geoInitialize);
			GeoList = new List<GeoElement>();
			NetList = new List<NetElement>();
			SelectedElements = new List<Element>();
			GeoRef = new PointD(1000, 1000);	// not set yet: the first import takes it
			StatNames = new string[] { "Проект", "Домов", "Абонентов", "Опор" };
			ProjectName = "Новый проект";
			ViewCableRuns = true;
			ViewMessenger = true;
			ViewDropCables = true;
			ViewDropNodes = true;
			ViewDistrNodes = true;
			ViewClusters = true;
			ViewFeederCable = true;
		}
		/// <summary>
		/// Unlike the constructor, Init keeps an already stored projectCulture unless a non-empty
		/// culture is passed, and falls back to ru-RU only when none is stored. It does not touch
		/// programVersion or the view flags.
		/// </summary>
		public void Init(ShowInfoProc ShI, ShowInfoProc logPr, geoInit geoI, Graphics gr, string culture = "")
		{
			ShowInfo = ShI;
			logPrint = logPr;
			if (string.IsNullOrEmpty(projectCulture)) projectCulture = "ru-RU";
			if (!string.IsNullOrEmpty(culture)) projectCulture = culture;
			geoInitialize = geoI;
			Graph = gr;
			// GeoPr is rebuilt and then initialised from the project's GeoRef, so the projection
			// follows whatever reference the project currently holds.
			GeoPr = new GeoProj(geoInitialize);
			GeoPr.Init(GeoRef);
			// ProjectDir is taken from the process working directory at the moment Init runs.
			ProjectDir = Environment.CurrentDirectory;
			// Update runs first, then every Street recalculates its paths through StreetsRedefine.
			Update();
			StreetsRedefine();
		}

		public void StreetsRedefine()
		{
			foreach (GeoElement el in GeoList)
				if (el is Street) ((Street)el).StreetPathsRedefine();
		}
		/// <summary>
		/// Raises NumberOfDrops to at least 1 on every home and leaves larger values unchanged; for
		/// example, 0 becomes 1 and 3 stays 3.
		/// </summary>
		public void HomesRedefine()
		{
			foreach (GeoElement el in GeoList)
				if (el is Home)
				{
					((Home)el).NumberOfDrops = Math.Max(((Home)el).NumberOfDrops, 1);
				}
		}

		/// <summary>
		/// Recomputes the home, pole, apartment and subscriber counters from GeoList on every call,
		/// overwriting the stored fields before copying them to the out parameters. The apartment
		/// total is refreshed but not returned.
		/// </summary>
		public void GetStats(out string[] StNams, out string ProjName, out int NumOfHom,
			out int NumOfSubs, out int NumOfPol, out float X1, out float X2, out float Y1, out float Y2)
		{
			NumberOfHomes = GeoList.FindAll(el => el is Home).Count;
			NumberOfPoles = GeoList.FindAll(el => el is Pole).Count;
			NumberOfAppartment = GeoList.FindAll(el => el is Home).Select(el => ((Home)el).NumberOfAppartments).Sum();
			NumberOfSubscribers = GeoList.FindAll(el => el is Home).Select(el => ((Home)el).NumberOfSubscribers).Sum();
			StNams = StatNames;
			ProjName = ProjectName;
			NumOfHom = NumberOfHomes;
			NumOfSubs = NumberOfSubscribers;
			NumOfPol = NumberOfPoles;
			// The bounds are handed out as stored in Xmin, Xmax, Ymin and Ymax; they are not
			// recomputed here.
			X1 = Xmin; X2 = Xmax; Y1 = Ymin; Y2 = Ymax;
		}

		/// <summary>
		/// Paints layers back to front on a canvas cleared to white: streets, cluster outlines,
		/// runs and cables, then nodes, and finally homes and poles on top. Each layer is drawn
		/// only when its View flag is set, and reordering these lines changes what overlaps what.
		/// </summary>
		public void Redraw(Graphics gr)
		{
			Graph = gr;
			Graph.SmoothingMode = SmoothingMode.HighQuality;
			Graph.Clear(Color.White);
			if (ViewStreets) GeoList.ForEach(x => { if (x is Street) x.Draw(Graph); });
			// Cluster outlines come from each DropNode's dropCluster, so clusters appear only for
			// drop nodes present in NetList.
			if (ViewClusters) NetList.ForEach(x => { if (x is DropNode) ((DropNode)x).dropCluster.Draw(Graph); });
			if (ViewCableRuns) NetList.ForEach(x => { if (x is CableRun) x.Draw(Graph); });
			if (ViewHomeRuns) NetList.ForEach(x => { if (x is HomeRun) x.Draw(Graph); });
			// TransRun items are drawn under the messenger flag together with MessengerRun.
			if (ViewMessenger) NetList.ForEach(x => { if (x is MessengerRun || x is TransRun) x.Draw(Graph); });
			if (ViewDropCables) NetList.ForEach(x => { if (x is DropCable) x.Draw(Graph); });
			if (ViewDistrCables) NetList.ForEach(x => { if (x is DistrCable) x.Draw(Graph); });
			if (ViewFeederCable) NetList.ForEach(x => { if (x is FeederCable) x.Draw(Graph); });
			if (ViewDropNodes) NetList.ForEach(x => { if (x is DropNode) x.Draw(Graph); });
			if (ViewDistrNodes) NetList.ForEach(x => { if (x is DistrNode) x.Draw(Graph); });
			// Junction nodes have no flag of their own and follow ViewDistrNodes.
			if (ViewDistrNodes) NetList.ForEach(x => { if (x is JunctionNode) x.Draw(Graph); });

			if (ViewHomes) GeoList.ForEach(x => { if (x is Home) x.Draw(Graph); });
			if (ViewPoles) GeoList.ForEach(x => { if (x is Pole) x.Draw(Graph); });
		}

		public void SelectedElementsClear() // clear selected flag in every element and clear SelectedElements
		{
			// Flags on the listed elements are reset first, and both full lists are swept
			// afterwards. An element marked Selected but missing from SelectedElements is
			// therefore reset too.
			foreach (Element el in SelectedElements) el.Selected = false;
			SelectedIndex = 0;
			SelectedElements.Clear();
			GeoList.ForEach(x => x.Selected = false);
			NetList.ForEach(x => x.Selected = false);
		}

		public void SelectHomes(RectangleF rect) // clear selection and select only Homes in rect
		{
			SelectedIndex = 0;
			// SelectedElements may still be null here, so it is created instead of cleared,
			// because SelectedElementsClear iterates it.
			if (SelectedElements == null) SelectedElements = new List<Element>(); else SelectedElementsClear();
			SelectedIndex = 0;
			foreach (GeoElement el in GeoList)
				if (el is Home)
					if (rect.Contains(el.Coords))
					{
						SelectedElements.Add(el);
						el.Selected = true;
						// SelectedIndex ends as the number of homes selected. RemoveElement takes
						// its single-element path only when this equals exactly 1.
						SelectedIndex++;
					}
		}

		public void SelectHomes(PointF[] corners) // clear selection and select only Homes inside the polygon
		{
			// Closes the polygon by appending its first corner before the point-in-polygon test;
			// for example, corners A, B, C become A, B, C, A.
			List<PointF> CornersClosed = corners.ToList<PointF>();
			CornersClosed.Add(corners[0]);
			SelectedIndex = 0;
			if (SelectedElements == null) SelectedElements = new List<Element>(); else SelectedElementsClear();
			SelectedIndex = 0;
			foreach (GeoElement el in GeoList)
				if (el is Home)
					if (((Home)el).Inside(CornersClosed))
					{
						SelectedElements.Add(el);
						el.Selected = true;
						SelectedIndex++;
					}
		}

		/// <summary>
		/// Refuses a pole closer than Params.PolePositionPrecision to an existing one, reporting
		/// through ShowInfo and returning null. Otherwise the pole is added to GeoList, registered
		/// via AddPoleCrList and becomes the only selected element.
		/// </summary>
		public Pole AddPole(PointF pos)
		{
			Pole p = (Pole)GeoList.Find(x => x is Pole && MathX.Distance(((Pole)x).Coords, pos) < Params.PolePositionPrecision);
			if (p != null) { ShowInfo("?На этом месте уже есть опора"); return null; }
			p = new Pole(pos.X, pos.Y);
			GeoList.Add(p);
			AddPoleCrList(p);
			NumberOfPoles++;
			SelectedElementsClear();
			SelectedIndex = 1;
			SelectedElements.Add(p);
			p.Selected = true;
			return p;
		}
		/// <summary>
		/// A home found within Params.HomePositionPrecision is not rejected. After a message, that
		/// existing home is returned and selected instead of a new one being created.
		/// </summary>
		public Home AddHome(PointF pos)
		{
			Home h = (Home)GeoList.Find(x => x is Home && MathX.Distance(((Home)x).Coords, pos) < Params.HomePositionPrecision);
			if (h != null) ShowInfo("?На этом месте уже есть дом");
			else
			{
				h = new Home(pos.X, pos.Y);
				// The home run is generated while the new home is not yet in GeoList.
				GenerateHomeRun(h);
				GeoList.Add(h);
				// Each new home adds one apartment and one subscriber to the running totals.
				NumberOfHomes++;
				NumberOfAppartment++;
				NumberOfSubscribers++;
			}
			SelectedElementsClear();
			SelectedIndex = 1;
			SelectedElements.Add(h);
			h.Selected = true;
			return h;
		}

		public DropNode AddDropNode(Element SelEl)
		{
			// Only a Pole is accepted as context; anything else gives a message and null.
			if (!(SelEl is Pole)) { ShowInfo("?Illegal context for drop node"); return null; }
			Pole p = (Pole)SelEl;
			DropNode dropNd = (DropNode)NetList.Find(x => x is DropNode && ((DropNode)x).BasePole == p);
			if (dropNd != null) ShowInfo("?На этой опоре уже есть дроп муфта");
			dropNd = new DropNode(p);
			NetList.Add(dropNd);
			SelectedElementsClear();
			SelectedIndex = 1;
			SelectedElements.Add(dropNd);
			dropNd.Selected = true;
			return dropNd;
		}

		public DistrNode AddDistrNode(Element SelEl)
		{
			if (!(SelEl is Pole)) { ShowInfo("?Illegal context for distr. node"); return null; }
			Pole p = (Pole)SelEl;
			DistrNode dn = (DistrNode)NetList.Find(x => x is DistrNode && ((DistrNode)x).BasePole == p);
			if (dn != null) ShowInfo("?На этой опоре уже есть распределительная муфта");
			dn = new DistrNode(p, 8);
			NetList.Add(dn);
			SelectedElementsClear();
			SelectedIndex = 1;
			SelectedElements.Add(dn);
			dn.Selected = true;
			return dn;
		}

		/// <summary>
		/// Takes a Pole directly, so there is no context check, and otherwise follows the same
		/// add-and-select flow as the other node methods.
		/// </summary>
		public JunctionNode AddJunctionNode(Pole p)
		{
			JunctionNode jn = (JunctionNode)NetList.Find(x => x is JunctionNode && ((JunctionNode)x).BasePole == p);
			if (jn != null) ShowInfo("?На этой опоре уже есть разветвительная муфта");
			jn = new JunctionNode(p);
			NetList.Add(jn);
			SelectedElementsClear();
			SelectedIndex = 1;
			SelectedElements.Add(jn);
			jn.Selected = true;
			return jn;
		}

		/// <summary>
		/// Hit-tests in priority order. It first looks for any geographic element within a
		/// Manhattan distance of 3 of pos, then for a home whose outline contains pos, and only if
		/// both fail for a network element of the kind chosen by col. For example, a pole at
		/// (10,10) is hit from (11,12) because 1+2=3.
		/// </summary>
		public Element GetElement(PointF pos, Color col)
		{
			Element el = GeoList.Find(x => { if (Math.Abs(x.Coords.X - pos.X) + Math.Abs(x.Coords.Y - pos.Y) <= 3) return true; else return false; });
			if (el == null) el = GeoList.Find(x => { if (x is Home && ((Home)x).PointInside(pos)) return true; else return false; });
			if (el == null)
			{
				// Colours are compared through ToArgb, so only the ARGB value of col decides which
				// kind of network element is searched.
				if (col.ToArgb() == Color.OrangeRed.ToArgb())
				{
					// A feeder cable counts as hit when any entry in its FRList has a CableRun
					// that passes CheckCableRun at pos.
					el = NetList.Find(x => { if (x is FeederCable && ((FeederCable)x).FRList.Find(y => CheckCableRun(y.CableRun, pos)) != null) return true; else return false; });
				}
				if (col.ToArgb() == Color.Red.ToArgb())
				{
					el = NetList.Find(x => { if (x is CableRun && CheckCableRun((CableRun)x, pos)) return true; else return false; });
				}
				if (col.ToArgb() == Color.FromArgb(1, 1, 1).ToArgb())
				{
					el = NetList.Find(x => { if (x is MessengerRun && CheckCableRun(((MessengerRun)x).CableRun, pos)) return true; else return false; });
				}
				if (col.ToArgb() == Color.Blue.ToArgb())
				{
					el = NetList.Find(x => { if (x is DistrCable && CheckDistrCable((DistrCable)x, pos)) return true; else return false; });
				}
				if (col.ToArgb() == Color.DimGray.ToArgb())
				{
					el = NetList.Find(x => { if (x is DistrNode && ((DistrNode)x).CheckPos(pos)) return true; else return false; });
				}
				if (col.ToArgb() == Color.Black.ToArgb())
				{
					el = NetList.Find(x => { if (x is DropNode && ((DropNode)x).CheckPos(pos)) return true; else return false; });
				}
				if (col.ToArgb() == Color.FromArgb(7, 7, 7).ToArgb())
				{
					el = NetList.Find(x => { if (x is JunctionNode && ((JunctionNode)x).CheckPos(pos)) return true; else return false; });
				}
			}
			return el;
		}

		/// <summary>
		/// Does nothing when nothing is selected. When SelectedIndex is not 1, every selected Home
		/// is removed with its home runs and other selected kinds are skipped. When it is 1, the
		/// first selected element is removed according to its type.
		/// </summary>
		public void RemoveElement()
		{
			if (SelectedElements == null || !(SelectedElements.Count > 0)) return;
			if (!(SelectedIndex == 1))
			{

				foreach (Element el in SelectedElements)
				{
					if (!(el is Home)) continue;
					else
					{
						Home selHome = (Home)el;
						// DisconnectHome runs while the home is still in GeoList, before its
						// HomeRun entries and the home itself are removed.
						DisconnectHome(selHome);
						NetList.RemoveAll(x => { if (x is HomeRun && ((HomeRun)x).Home == selHome) return true; else return false; });
						GeoList.Remove(selHome);
						NumberOfHomes--;
					}
				}
			}
			else
			{
				if (SelectedElements[0] is Home)
				{
					Home selHome = (Home)SelectedElements[0];
					DisconnectHome(selHome);
					NetList.RemoveAll(x => { if (x is HomeRun && ((HomeRun)x).Home == selHome) return true; else return false; });
					GeoList.Remove(selHome);
					NumberOfHomes--;
				}
				else if (SelectedElements[0] is Pole)
				{
					Pole selPole = (Pole)SelectedElements[0];
					// A pole can be removed only when no CableRun ends at it and no DistrNode,
					// JunctionNode, DropNode or HomeRun uses it. Otherwise the user is told to
					// delete those network elements first.
					bool SAll = NetList.TrueForAll(x => { if (x is CableRun && (((CableRun)x).Pole1 == selPole || ((CableRun)x).Pole2 == selPole)) return false; else return true; });
					SAll = SAll && NetList.TrueForAll(x => { if (x is DistrNode && ((DistrNode)x).BasePole == selPole) return false; else return true; });
					SAll = SAll && NetList.TrueForAll(x => { if (x is JunctionNode && ((JunctionNode)x).BasePole == selPole) return false; else return true; });
					SAll = SAll && NetList.TrueForAll(x => { if (x is DropNode && ((DropNode)x).BasePole == selPole) return false; else return true; });
					SAll = SAll && NetList.TrueForAll(x => { if (x is HomeRun && ((HomeRun)x).Pole == selPole) return false; else return true; });
					if (!SAll) ShowInfo("?Сначала удалите элементы сети привязанные к этой опоре");
					else
					{
						GeoList.Remove(selPole);
						// -1 marks that the selected item was deleted; SelectedElements itself is
						// not cleared on this path.
						SelectedIndex = -1;
					}
				}
				else if (SelectedElements[0] is DropNode)
				{
					RemoveDropNode((DropNode)SelectedElements[0]);
				}
				else if (SelectedElements[0] is DistrCable)
				{
					DistrCable dr = (DistrCable)SelectedElements[0];
					// FreeDrawPath is called on the cable before it leaves NetList.
					dr.FreeDrawPath();
					NetList.Remove(dr);
					SelectedIndex = -1;
				}
				else if (SelectedElements[0] is FeederCable)
				{
					FeederCable fr = (FeederCable)SelectedElements[0];
					NetList.Remove(fr);
					SelectedIndex = -1;
				}
				else if (SelectedElements[0] is CableRun)
				{
					CableRun cr = (CableRun)SelectedElements[0];
					// Cable runs go through DeleteCableRun rather than a plain NetList.Remove.
					DeleteCableRun(cr);
					SelectedIndex = -1;
				}
				else if (SelectedElements[0] is NetElement)
				{
					// This branch catches every NetElement not matched by the more specific type
					// tests above, so those tests must stay ahead of it.
					NetList.Remove((NetElement)SelectedElements[0]);
					SelectedIndex = -1;
				}
			}
		}


		/// <summary>
		/// Disconnects each distinct home reached by the node's drop cables, then removes the node
		/// and clears selection. Distinct keeps a home served by several drops from being
		/// disconnected twice.
		/// </summary>
		public void RemoveDropNode(DropNode dn)
		{
			List<Home> cHs = dn.DropCables.Select(x => x.Home_Connected).Distinct().ToList();
			foreach (Home h in cHs)
			{
				DisconnectHome(h);
			}
			NetList.Remove(dn);
			SelectedIndex = -1;
			SelectedElementsClear();
		}

		/// <summary>
		/// Rebuilds a drop node for the same homes, optionally on a given pole. With no connected
		/// homes, dn is only moved to pole (if one is given) and returned unchanged. Otherwise the
		/// homes are disconnected and reconnected through ConnectHomesUW, with pole as the only
		/// candidate when supplied. The new node receives descr and type from the old one, the old
		/// node is removed and the new one updated.
		/// </summary>
		public DropNode RebuildDropNode(DropNode dn, Pole pole = null)
		{
			// In demo mode the rebuild is refused, returning null, once NumberOfConnected reaches
			// 300.
			if (DemoVersion && NumberOfConnected >= 300) { ShowInfo("?Достигнут предел числа подключений для версии лайт"); return null; }
			var cHs = dn.DropCables.Select(x => x.Home_Connected).Distinct().ToList();
			if (cHs == null || cHs.Count == 0)
			{
				if (pole != null) dn.BasePole = pole;
				return dn;
			}
			foreach (Home h in cHs)
			{
				DisconnectHome(h);
			}
			SelectedIndex = -1;
			SelectedElementsClear();
			List<Pole> resPoles = null;
			if (pole != null)
				resPoles = new List<Pole>() { pole };
			DropNode dnNew = ConnectHomesUW(cHs, resPoles, null, true);
			dnNew.descr = dn.descr;
			dnNew.type = dn.type;
			NetList.Remove(dn);
			dnNew.Update();
			return dnNew;
		}

		/// <summary>
		/// Replaces all cable runs with a freshly generated set. Poles whose type is not "столб"
		/// are joined pairwise within Params.CableRunMaxLength. Each "столб" pole instead gets a
		/// single run to its nearest other-type pole in range, or none if there is no such pole.
		/// </summary>
		public void GenerateCableRuns()
		{
			ClearCableRuns();
			List<Pole> poleL = GeoList.FindAll(x => x is Pole && ((Pole)x).type != "столб").Select(x => (Pole)x).ToList();
			List<Pole> stolbL = GeoList.FindAll(x => x is Pole && ((Pole)x).type == "столб").Select(x => (Pole)x).ToList();

			List<CableRun> cableL = new List<CableRun>();
			for (int id = 0; id < poleL.Count; id++)
			{
				Pole Pole1 = poleL[id];
				var orderedL = poleL.
					Where(x => MathX.Distance(Pole1.Coords, x.Coords) <= Params.CableRunMaxLength && poleL.IndexOf(x) > id);
				var nc = orderedL.Select(x => new CableRun(Pole1, x)).ToList();
				cableL.AddRange(nc);
			}

			foreach (Pole stolb in stolbL)
			{
				CableRun cr = poleL.
					Where(x => MathX.Distance(stolb.Coords, x.Coords) <= Params.CableRunMaxLength).
					OrderBy(x => MathX.Distance(stolb.Coords, x.Coords)).
					Select(x => new CableRun(stolb, x)).FirstOrDefault();
				if (cr != null) cableL.Add(cr);
			}

			// Runs whose CableRunBadness exceeds the maximum length plus 20 are dropped before the
			// triangle pass.
			List<CableRun> cr2Remove = new List<CableRun>();
			foreach (CableRun cr in cableL)
			{
				float Badness = CableRunBadness(cr);
				if (Badness > Params.CableRunMaxLength + 20) cr2Remove.Add(cr);
			}
			foreach (CableRun cr in cr2Remove) cableL.Remove(cr);
			cr2Remove = new List<CableRun>();
			// Badness is cached per run so that the triangle pass can compare runs by lookup.
			Dictionary<CableRun, float> Badness2 = new Dictionary<CableRun, float>();
			foreach (CableRun cr in cableL)
			{
				float Badness = CableRunBadness(cr);
				Badness2.Add(cr, Badness);
			}
			// For each run, neighbouring runs sharing one of its poles are collected. Every third
			// run that closes a triangle through the far pole marks the worst of the three by
			// cached badness; for example, badnesses 10, 14 and 30 mark the 30 run. A run can be
			// marked more than once, and List.Remove on an already removed run simply returns
			// false.
			foreach (CableRun cr in cableL)
			{
				Pole p1 = cr.Pole1; Pole p2 = cr.Pole2;
				List<CableRun> cr2 = cableL.Where(x => x != cr && (x.Pole1 == p1 || x.Pole2 == p1 || x.Pole1 == p2 || x.Pole2 == p2)).ToList();
				foreach (CableRun cr1 in cr2)
				{
					Pole p3 = cr1.Pole1;
					if (p3 == p1 || p3 == p2) p3 = cr1.Pole2;
					List<CableRun> cr3 = cr2.Where(x => x != cr1 && (x.Pole1 == p3 || x.Pole2 == p3)).ToList();
					foreach (CableRun pp in cr3)
					{
						List<CableRun> sorted = new List<CableRun>() { cr, cr1, pp };
						sorted.Sort(new Comparison<CableRun>((x, y) => Math.Sign(Badness2[x] - Badness2[y])));
						cr2Remove.Add(sorted[2]);
					}
				}
			}
			foreach (CableRun cr in cr2Remove) cableL.Remove(cr);
			// Runs of 5 or less are only reported, not removed.
			ShowInfo("Коротких пролетов (меньше 5м): ", cableL.FindAll(x => x.Length <= 5).Count());
			int count = 0;
			// Counts runs whose endpoints coincide with another run's within a combined distance
			// of 3, in either orientation. Each such pair is counted from both sides, and the
			// total is only reported.
			foreach (CableRun cr in cableL)
			{
				PointF p1 = cr.Pole1.Coords; PointF p2 = cr.Pole2.Coords;
				count += cableL.Where(x => x != cr && (MathX.Distance(p1, x.Pole1.Coords) + MathX.Distance(p2, x.Pole2.Coords) < 3 || MathX.Distance(p2, x.Pole1.Coords) + MathX.Distance(p1, x.Pole2.Coords) < 3)).Count();
			}
			ShowInfo("Duplicated cable runs: ", count);
			int counter = 0;
			// A run is added to NetList and registered on its poles only when ExistCableRun finds
			// no run between the same two poles.
			foreach (CableRun cr in cableL)
				if (!ExistCableRun(cr.Pole1, cr.Pole2))
				{
					NetList.Add(cr);
					AddPoleCrList(new List<CableRun> { cr });
					counter++;
				}
			ShowInfo("Всего сгенерировано пролетов трасс: ", counter);
			if (counter > 0) PolesDist = null;
		}

		/// <summary>
		/// Adds runs without clearing existing ones. A pair of non-"столб" poles qualifies when it
		/// is within range, has no run yet and its segment does not cross a home. The poles must
		/// also be in different non-negative clusters, or either must be in cluster 0. For example,
		/// clusters 2 and 3 qualify, 2 and 2 do not, 0 and 0 do, and -1 and 4 do not. Every such
		/// pole must be a key in poleCluster, or the indexer throws KeyNotFoundException.
		/// </summary>
		public void GenerateInterClusterCableRuns(Dictionary<Pole, int> poleCluster)
		{
			List<Pole> poleL = GeoList.FindAll(x => x is Pole && ((Pole)x).type != "столб").Select(x => (Pole)x).ToList();
			List<CableRun> cableL = new List<CableRun>();
			for (int id = 0; id < poleL.Count; id++)
			{
				Pole p1 = poleL[id];
				var orderedL = poleL.
					Where(x => MathX.Distance(p1.Coords, x.Coords) <= Params.CableRunMaxLength && poleL.IndexOf(x) > id && !ExistCableRun(p1, x) && !CrossHome(p1.Coords, x.Coords) &&
					((poleCluster[p1] >= 0 && poleCluster[x] >= 0 && poleCluster[p1] != poleCluster[x]) || (poleCluster[p1] == 0 || poleCluster[x] == 0))).
					OrderBy(x => MathX.Distance(p1.Coords, x.Coords));
				var nc = orderedL.Select(x => new CableRun(p1, x)).ToList();
				cableL.AddRange(nc);
			}
			// CheckDegeneratePaths filters the candidates before any of them reach NetList.
			cableL = CheckDegeneratePaths(cableL);
			ShowInfo("Всего сгенерировано пролетов трасс: ", cableL.Count);
			// Short runs are reported only; all checked runs are added below.
			ShowInfo("Коротких пролетов (меньше 5м): ", cableL.FindAll(x => x.Length <= 5).Count());
			NetList.AddRange(cableL);
			AddPoleCrList(cableL);
			if (cableL.Count > 0) PolesDist = null;
		}
	}
}
