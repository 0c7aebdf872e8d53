/*
 * Connects houses to drop nodes over pole routes and keeps the connection bookkeeping consistent.
 * ConnectHomeU gathers candidate drop nodes and home runs, creating a home run through
 * GenerateHomeRun or CreateHomeRun when none exists. It picks the pair with the smallest pole-path
 * distance plus weighted home-run length, then adds one DropCable per needed drop to both the node
 * and NetList. DisconnectHome reverses those counters and cables. Update rebuilds derived state:
 * connection flags, pole and cable-run updates, cluster home lists, node-to-cluster links and
 * NumberOfConnected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;

namespace GartaRex
{
	public partial class Project
	{
		public static string programVersion = "12.29";
		
		/// <summary>
		/// On every rejection the method returns false without connecting, but a home run created
		/// by GenerateHomeRun or CreateHomeRun before a later check fails stays in NetList.
		/// </summary>
		public bool ConnectHomeU(Home home, DropNode dropNode = null, Pole pole = null)
		{
			if (home.Connected)	{   //уже подключен
				ShowInfo("?Сначала надо отключить дом от сети");
				return false;
			}
			// NumberOfConnected counts drop cables rather than homes. It is checked before this
			// home's drops are added, so one home with several drops can take the count above 300.
			if (DemoVersion && NumberOfConnected >= 300) {   //демо-версия
				ShowInfo("?Достигнут предел числа подключений для версии лайт");
				return false;
			}

			//Обсчитываем ближайшие к подключаемому дому муфты, пролеты и кабели
			List<DropNode> nearDropNodes = new List<DropNode>();
			List<HomeRun> nearHomeRuns = new List<HomeRun>();
			// With no node given, every DropNode in NetList is a candidate, and the best one is
			// chosen below by path length.
			if (dropNode == null) {
				nearDropNodes.AddRange(NetList.FindAll(x => x is DropNode).Select(x => (DropNode)x).ToList());
				if (nearDropNodes.Count == 0) {
					ShowInfo("?Нет дроп муфты, подходящей для подключения");
					return false;
				}
			} else
				nearDropNodes.Add(dropNode);

			// With no pole given, existing home runs of this home are reused. Only when none exist
			// is one generated, to the nearest pole that has cable runs.
			if (pole == null) {
				nearHomeRuns.AddRange(NetList.FindAll(x => x is HomeRun && ((HomeRun)x).Home == home).Select(x => (HomeRun)x).ToList());
				if (nearHomeRuns.Count == 0) {
					HomeRun generatedHomeRun = GenerateHomeRun(home);
					if (generatedHomeRun != null) nearHomeRuns.Add(generatedHomeRun);
				}
				if (nearHomeRuns.Count == 0) {
					ShowInfo("?Отсутствует пролет к дому. Попробуйте опцию \"Подключить через...\"");
					return false;
				}
			} else {
				// With an explicit pole, only home runs to that pole are considered, and one is
				// created if none exists.
				nearHomeRuns.AddRange(NetList.FindAll(x => x is HomeRun && ((HomeRun)x).Home == home && ((HomeRun)x).Pole == pole).Select(x => (HomeRun)x).ToList());
				if (nearHomeRuns == null || nearHomeRuns.Count <= 0) nearHomeRuns.Add(CreateHomeRun(home, pole));
				if (nearHomeRuns == null || nearHomeRuns.Count <= 0) {
					ShowInfo("?Не удается проложить пролет к дому. Попробуйте добавить промежуточную опору");
					return false;
				}
			}
			
			//found the shortest path and boundary pair 
			float minL = Params.INFINITY;
			HomeRun nearestPair = null;
			DropNode nearestNode = null;
			List<Pole> poleDistrPath = null;
			// Each node and home-run pair is scored as the pole path from the node's base pole to
			// the run's pole plus the run's weighted length, so a street-crossing weight can make
			// a farther pole win. For example, path 100 plus weight 30 (130) beats path 80 plus
			// weight 70 (150).
			foreach (var dn in nearDropNodes) {
				foreach (var hr in nearHomeRuns) {
					float dist;
					List<Pole> poleConnPath = FindShortestPolePath(dn.BasePole, hr.Pole, out dist);
					dist += hr.WeightedLength;

					if (dist < minL) {
						minL = dist;
						nearestPair = hr;
						nearestNode = dn;
						poleDistrPath = poleConnPath;
					}
				}
			}
			
			// nearestNode stays null when no pair scores below Params.INFINITY. This failure and
			// the next one are only logged, not shown through ShowInfo.
			if (nearestNode == null)	{
				string msg = "Нет пути для подключения дома " + home.name;
				if (home.Address != null && home.Address != "") msg += ", " + home.Address;
				logPrint(msg);
				return false;
			}
			// Even when a route exists, a total score above 315 rejects the connection.
			if (minL > 315f) {
				string msg = "Слишком длинный путь для подключения дома " + home.name;
				if (home.Address != null && home.Address != "") msg += ", " + home.Address;
				logPrint(msg);
				return false;
			}
			
			//connect
			home.ConnectionPoint = nearestPair.ConnectionPoint;
			home.Connected = true;
			nearestNode.NumberOfSubs += home.NumberOfSubscribers;
			nearestNode.NumberOfHomes++;
			
			//drop кабели
			for (int j = 0; j < home.NumberOfDrops; j++) {
				int numSignals = DefNumberOfSignals(j, home.NumberOfSubscribers);
				if (numSignals > 0) {
					DropCable drop = new DropCable(nearestNode, home, poleDistrPath, PolePath2CrPath(poleDistrPath), 
					                               nearestPair, numSignals, j);
					nearestNode.DropCables.Add(drop);
					NetList.Add(drop);
					NumberOfConnected++;
				}
			}
			// The node refreshes once, after all of its new cables are added.
			nearestNode.Update();
			return true;
		}

		/// <summary>
		/// Drop j serves the subscribers beyond the first j*16, rounded up to 1, 4, 8 or 16
		/// signals. With 22 subscribers, j=0 leaves 22, and (22-1)/4+1=6 gives 16. j=1 leaves 6,
		/// and (6-1)/4+1=2 gives 8. j=2 leaves -10 and returns -1, meaning no cable.
		/// </summary>
		public int	DefNumberOfSignals(int j, int numOfSubs)
		{
			int numSignals = numOfSubs - j * 16; 
			if (numSignals <= 0) return -1;
			if (numSignals == 1) return 1;
			numSignals = (numSignals - 1) / 4 + 1;
			switch (numSignals) {
			case 1: return 4;
			case 2: return 8;
			default: return 16;
			}
		}
		
		/// <summary>
		/// Returns null when a run between this home and pole already exists. Otherwise the length
		/// is the distance from the pole to the home's coordinates or to the nearest floor-plan
		/// edge, whichever is shorter, and that nearest point becomes the connection point.
		/// </summary>
		public HomeRun CreateHomeRun(Home home, Pole pole)
		{
			bool homeRunExists = NetList.Find(x => x is HomeRun && ((HomeRun)x).Pole == pole && ((HomeRun)x).Home == home) != null;
			if (homeRunExists) return null;

			PointF connectionPoint = home.Coords;
			double dLimNearPole = MathX.Distance(home.Coords, pole.Coords);
			
			if (home.FloorPlan.Length > 1)	{
				PointF tmpPoint = new PointF();
				// Edges run only between consecutive FloorPlan points, and a one-point plan keeps
				// the centre distance.
				for (int t = 0; t < home.FloorPlan.Length - 1; t++) {
					double tmpL = MathX.DistanceToSegment(pole.Coords, home.FloorPlan[t], home.FloorPlan[t + 1], ref tmpPoint);
					if (tmpL < dLimNearPole) {
						dLimNearPole = tmpL;
						connectionPoint = tmpPoint;
					}
				}
			}
			
			// A run longer than the maximum is still created; the limit only produces a message
			// here.
			if (dLimNearPole > Params.HomeRunMaxLength) ShowInfo("?Пролет к дому " + dLimNearPole.ToString("F1") + "м больше заданного максимума ", Params.HomeRunMaxLength);
			
			HomeRun homeRun = new HomeRun(home, pole);
			homeRun.Length = (float)dLimNearPole;
			homeRun.ConnectionPoint = connectionPoint;
			
			// The weighted length adds 20 for each unit CrossStreetSegment returns for the
			// pole-to-connection line. For example, length 12 with a result of 1 gives 32.
			// ConnectHomeU ranks runs by this weight, not by Length.
			float weightedLength = (float)dLimNearPole;
			weightedLength += 20 * (float)CrossStreetSegment(pole.Coords, connectionPoint);
			homeRun.WeightedLength = weightedLength;
			
			NetList.Add(homeRun);
			return homeRun;
		}

		/// <summary>
		/// Only the nearest pole within HomeRunMaxLength that has a non-empty PoleCrList entry is
		/// tried. Distance is measured as in DistanceToHome, so a floor-plan edge counts.
		/// </summary>
		public HomeRun GenerateHomeRun(Home home)
		{
			if (PoleCrList == null) CreatePoleCrList();
			List<Pole> selectPolesList = GeoList.FindAll(x => x is Pole)
				.Select(x => (Pole)x).ToList()
				.FindAll(x => DistanceToHome(x.Coords, home) < Params.HomeRunMaxLength && PoleCrList[x].Any())
				.OrderBy(y => DistanceToHome(y.Coords, home))
				.ToList();
			if (selectPolesList != null && selectPolesList.Count >= 1) {
				HomeRun hr = CreateHomeRun(home, selectPolesList[0]);
				if (hr != null) 
					return hr;
			}
			ShowInfo("?Невозможно проложить пролет к дому");
			return null;
		}
		
		/// <summary>
		/// Rebuilds home runs after ClearHomeRuns. Candidate poles are limited to endpoints of some
		/// CableRun in NetList, and each home gets a run to its nearest such pole within
		/// HomeRunMaxLength. Lists left null default to all homes and poles in GeoList, and a
		/// PoleList passed in is filtered in place.
		/// </summary>
		public List<HomeRun> GenerateHomeRuns(List<Home> HomeList = null, List<Pole> PoleList = null)
		{
			List<HomeRun> newHomeRunList = new List<HomeRun>();
			
			ClearHomeRuns();
			// The dictionary serves as a set of poles that lie on cable runs; its values are never
			// read.
			Dictionary<Pole, int> poleOnCr = new Dictionary<Pole, int>();
			NetList.ForEach(x => {
		               if (x is CableRun) {
		               	CableRun cr = (CableRun)x;
		               	poleOnCr[cr.Pole1] = 1; poleOnCr[cr.Pole2] = 1;
		               }
		        });
		
			if (HomeList == null) HomeList = GeoList.FindAll(x => x is Home).Select(x => (Home)x).ToList();
			if (PoleList == null) PoleList = GeoList.FindAll(x => x is Pole).Select(x => (Pole)x).ToList();
			PoleList.RemoveAll(x => !poleOnCr.ContainsKey(x));
			
			int counter = 0;
			foreach (Home home in HomeList)	{
				List<Pole> selectPolesList = PoleList.FindAll(x => DistanceToHome(x.Coords, home) < Params.HomeRunMaxLength)
					.OrderBy(y => DistanceToHome(y.Coords, home))
					.ToList();
				if (selectPolesList != null && selectPolesList.Count >= 1) {
					HomeRun hr = CreateHomeRun(home, selectPolesList[0]);
					if (hr != null) {
						newHomeRunList.Add(hr);
						counter++;
					}
				}
			}
			// The total is reported only when at least one run was made.
			if (counter > 0) ShowInfo("Всего сгенерировано пролетов к домам: ", counter);
			
			return newHomeRunList;
		}

		/// <summary>
		/// Takes the smaller of the distance to the home's coordinates and the distance to each
		/// floor-plan edge, so a pole beside a long building counts as near even when it is far
		/// from the building's centre point.
		/// </summary>
		public float DistanceToHome(PointF pnt, Home home)
		{
			PointF hyp = home.Coords;
			float dist = (float)MathX.Distance(home.Coords, pnt);
			if (home.FloorPlan.Length > 1)	{
				PointF tmpPoint = new PointF();
				for (int t = 0; t < home.FloorPlan.Length - 1; t++) {
					float tmpL = (float)MathX.DistanceToSegment(pnt, home.FloorPlan[t], home.FloorPlan[t + 1], ref tmpPoint);
					if (tmpL < dist) {
						dist = tmpL;
						hyp = tmpPoint;
					}
				}
			}
			return dist;
		}
		
		/// <summary>
		/// Unlike GenerateHomeRuns, it clears runs only for the given homes and does not limit
		/// poles to cable-run endpoints. The count is shown even when it is zero.
		/// </summary>
		public void GenerateClusterHomeRuns(List<Pole> PoleList, List<Home> HomeList)
		{
			int counter = 0;
			ClearHomeRuns(HomeList);
			foreach (Home home in HomeList)	{
				List<Pole> selectPolesList = PoleList.FindAll(x => DistanceToHome(x.Coords, home) < Params.HomeRunMaxLength)
					.OrderBy(y => DistanceToHome(y.Coords, home))
					.ToList();
				if (selectPolesList != null && selectPolesList.Count >= 1) {
					if (CreateHomeRun(home, selectPolesList[0]) != null)
						counter++;
				}
			}
			ShowInfo("Всего сгенерировано пролетов к домам: ", counter);
		}

		/// <summary>
		/// The cluster link is cleared even when the home is not connected.
		/// </summary>
		public void DisconnectHome(Home home)
		{
			home.cluster = null;
			if (!home.Connected) return;
			home.Connected = false;
			
			List<DropCable> dropsOfHome = NetList.Where(x => x is DropCable && ((DropCable)x).Home_Connected == home).Select(x => (DropCable)x).ToList();
			if (dropsOfHome == null || dropsOfHome.Count <= 0) return;
			
			// The node counters are lowered once, through the first drop's node, because
			// ConnectHomeU puts all drops of a home on one node.
			dropsOfHome[0].Drop_Node.NumberOfHomes--;
			dropsOfHome[0].Drop_Node.NumberOfSubs -= home.NumberOfSubscribers;
			
			// Each cable leaves its node and NetList, its drawn path is freed, and
			// NumberOfConnected drops by one for each cable.
			foreach (DropCable dr in dropsOfHome) {
				dr.Drop_Node.DropCables.Remove(dr);
				dr.Drop_Node.Update();
				dr.FreeDrawPath(); 
				NetList.Remove(dr);
				NumberOfConnected--;
			}
		}
		
		/// <summary>
		/// Returns the length of the first drop cable found for the home, or 0 when it has none.
		/// </summary>
		public float GetHomeDropCableLength(Home home)
		{
			var homeDrop = NetList.Where(x => x is DropCable && ((DropCable)x).Home_Connected == home).Select(x => (DropCable)x).FirstOrDefault();
			return homeDrop == null ? 0 : homeDrop.Length;
		}

		/// <summary>
		/// Recomputes derived state from NetList and GeoList. The steps run in this order because
		/// later steps read what earlier ones produce.
		/// </summary>
		public void Update()
		{
			ViewHomes = ViewPoles = true;

			//Geo объекты
			foreach (GeoElement ge in GeoList) {
				if (ge is Home) {
					var home = (Home)ge;
					var dropsOfHome = NetList.Where(x => x is DropCable && ((DropCable)x).Home_Connected == home).Select(x => (DropCable)x).ToList();
					// A home without drop cables is marked disconnected, but a home with drops is
					// not set connected here. Null names and addresses become empty strings.
					if (dropsOfHome == null || dropsOfHome.Count <= 0) home.Connected = false;
					if (home.name == null) home.name = "";
					if (home.Address == null) home.Address = "";
				}
				if (ge is Pole) ((Pole)ge).Update();
			}
			
			//Net объекты
			foreach (NetElement ne in NetList) {
				var cr = ne as CableRun;
				if (cr != null) cr.Update();
			}
			
			if (PoleCrList == null) CreatePoleCrList();
			foreach (NetElement ne in NetList) {
				var dc = ne as DropCluster;
				if (dc != null) updateHomelist(dc);
			}
			
			// This runs after the cluster home lists are filled, because AssignClusterIfExists
			// compares against them.
			foreach (NetElement ne in NetList) {
				var dn = ne as DropNode;
				if (dn != null) {
					AssignClusterIfExists(dn);
					dn.Update();
				}
			}
				
			// The recount matches how ConnectHomeU and DisconnectHome change NumberOfConnected,
			// which is one per drop cable.
			NumberOfConnected = NetList.FindAll(x => x is DropCable).Count();
		}
		
		
		/// <summary>
		/// Fills a cluster's list once with every home whose coordinates lie inside the wrapping
		/// polygon. A non-empty list is left as it is.
		/// </summary>
		void updateHomelist(DropCluster dcl)
		{
			if (dcl.HomeList != null && dcl.HomeList.Count > 0) return;
			dcl.HomeList = new List<Home>();
			List<PointF> polyPoints = dcl.WrappingPolygon.ToList();
			foreach (GeoElement ge in GeoList) {
				var home = ge as Home;
				if (home == null) continue;
				if (MathX.Inside(home.Coords, polyPoints)) 
					dcl.HomeList.Add(home);
			}
		}
		
		

		/// <summary>
		/// connectedHomes holds each home once, however many drop cables it has. When several
		/// clusters match, the loop continues and the last match in NetList is kept.
		/// </summary>
		void AssignClusterIfExists(DropNode dn)
		{
			List<Home> connectedHomes = dn.DropCables.Select(x => x.Home_Connected).Distinct().ToList();
			
			foreach (NetElement ne in NetList) {
				var dcl = ne as DropCluster;
				if (dcl != null) {
					if ((connectedHomes.Count == dcl.HomeList.Count) 
					    && !dcl.HomeList.Except(connectedHomes).Any()) {
						dn.dropCluster = dcl;
						continue;
					}
				}
			}
		}

		public void ClearDistrCables()
		{
			NetList.RemoveAll(x => x is DistrCable);
		}

		//Дополнительные определения типов
		public delegate void ShowInfoProc(string name, object value = null);
		
		public delegate double[] geoInit(PointD geoRef);
		
		public struct GeoPoint
		{
			public double x;
			public double y;
			public string name;
			
			public GeoPoint(double x, double y, string name)
			{
				this.x = x;
				this.y = y;
				this.name = name;
			}
		}
	}

	/// <summary>
	/// Double-precision coordinate pair, used for geographic positions alongside the float PointF
	/// map coordinates.
	/// </summary>
	[Serializable]
	public struct PointD
	{
		public double X;
		public double Y;
		public PointD(double x, double y)
		{
			X = x;
			Y = y;
		}

		/// <summary>
		/// Plain Euclidean distance in the units of X and Y.
		/// </summary>
		public double Distance(PointD p)
		{
			return Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
		}
	}
}
