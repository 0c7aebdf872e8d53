/*
 * Finds routes over the graph of poles joined by cable runs, then chooses distribution closures
 * and wires homes to them with drop cables. FindShortestPath and FindShortestPolePath rebuild a
 * per-pole adjacency map on every call. EvalPolePathWeight and EvalPolesDist instead fill a shared
 * all-pairs cache (PolesDict, PolesDist, PolesNext), each reusing its own fill. PoleCrList is a
 * separate map from each pole to its cable runs; CreatePoleCrList builds it, the Add/Rem methods
 * keep it in step, and PolePath2CrPath reads it to turn a pole path into runs. ConnectHomesUW scores
 * candidate poles, picks a closure and calls ConnectHomeUW per home, which routes the home and
 * creates its drop cables; ConnectHomesU does the same selection through EvalPolesDist and
 * ConnectHomeU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace GartaRex
{
    public partial class Project
    {
        //Находит кратчайший путь между двумя указанными опорами, используя поиск в ширину. Возвращает структуру 
        public List<CableRun> FindShortestPath(Pole pole1, Pole pole2)
        {
            // A pole is queued again whenever its cost drops, so it can be expanded more than
            // once. Each hop costs 10 plus the run's Length. The result is null when both poles
            // are the same or when pole2 cannot be reached.
            List<CableRun> ShortestPath = null;

            if (pole2 == pole1)
                return ShortestPath;

            // These maps are rebuilt from GeoList and NetList on each call. Every pole starts at
            // Params.INFINITY with no arriving run.
            Dictionary<Pole, List<CableRun>> PolesAdjList = new Dictionary<Pole, List<CableRun>>();
            Dictionary<Pole, float> PolesLen = new Dictionary<Pole, float>();
            Dictionary<Pole, CableRun> CRs = new Dictionary<Pole, CableRun>();

            foreach (GeoElement geoEl in GeoList)
                if (geoEl is Pole)
                {
                    Pole pole = (Pole)geoEl;
                    PolesAdjList.Add(pole, new List<CableRun>());
                    PolesLen.Add(pole, Params.INFINITY);
                    CRs.Add(pole, null);
                }

            foreach (NetElement netEl in NetList)
                if (netEl is CableRun)
                {
                    CableRun netElC = (CableRun)netEl;
                    // Each run is listed under both of its poles, so the graph is undirected. A
                    // run whose pole is not in GeoList makes the indexer throw
                    // KeyNotFoundException.
                    PolesAdjList[netElC.Pole1].Add(netElC);
                    PolesAdjList[netElC.Pole2].Add(netElC);
                }

            Queue<Pole> PolesQueue = new Queue<Pole>();
            PolesLen[pole1] = 0;
            // The start pole gets a run from itself to itself so its entry is not null. The
            // backtrack below stops on reaching pole1 and never follows that entry.
            CRs[pole1] = new CableRun(pole1, pole1);
            PolesQueue.Enqueue(pole1);

            while (PolesQueue.Count > 0)
            {
                Pole pole = PolesQueue.Dequeue();

                foreach (CableRun cr in PolesAdjList[pole])
                {
                    Pole pole0 = cr.Pole1;
                    if (pole0 == pole) pole0 = cr.Pole2;
                    // Example: with A–B of Length 5 and B–C of Length 7, starting at A, B gets
                    // 0+10+5 = 15 and C gets 15+10+7 = 32.
                    float Len = PolesLen[pole] + 10f + cr.Length;
                    if (Len < PolesLen[pole0])
                    {
                        PolesLen[pole0] = Len;
                        CRs[pole0] = cr;
                        PolesQueue.Enqueue(pole0);
                    }
                }
            }
            // CRs holds, for each reached pole, the run it was last improved through. A null entry
            // means pole2 was never reached.
            CableRun crEnd = CRs[pole2];
            if (crEnd == null) return ShortestPath;

            ShortestPath = new List<CableRun>();
            Pole curPole = pole2;
            // Each step moves to the far end of the current run, so the list runs from pole2 back
            // toward pole1. For A–B–C queried from A to C the result is [B–C, A–B].
            do
            {
                ShortestPath.Add(crEnd);
                Pole grPole = crEnd.Pole1;
                if (grPole == curPole) grPole = crEnd.Pole2;
                crEnd = CRs[grPole];
                curPole = grPole;
            } while (curPole != pole1);
            return ShortestPath;
        }

        //Находит кратчайший путь между указанными опорами. Путь возвращается в виде списка полюсов - из начального в конечный.
        public List<Pole> FindShortestPolePath(Pole pole1, Pole pole2, out float ShortPathWeght)
        {
            // The same pole gives a one-element path of weight 0. An unreachable pole2 gives null,
            // with ShortPathWeght left at Params.INFINITY.
            List<Pole> ShortestPath = null;
            ShortPathWeght = Params.INFINITY;

            if (pole2 == pole1)
            {
                ShortestPath = new List<Pole>();
                ShortestPath.Add(pole1);
                ShortPathWeght = 0f;
                return ShortestPath;
            }

            Dictionary<Pole, List<CableRun>> PolesAdjList = new Dictionary<Pole, List<CableRun>>();
            Dictionary<Pole, float> PolesLen = new Dictionary<Pole, float>();
            // Poles maps each pole to its predecessor on the best path found so far; null means
            // not reached yet.
            Dictionary<Pole, Pole> Poles = new Dictionary<Pole, Pole>();

            foreach (GeoElement geoEl in GeoList)
                if (geoEl is Pole)
                {
                    Pole pole = (Pole)geoEl;
                    PolesAdjList.Add(pole, new List<CableRun>()); //Здесь собираем список кабельных пролетов для каждой опоры
                    PolesLen.Add(pole, Params.INFINITY);          //Здесь собираем индексированное опорами значение длины пути до опоры
                    Poles.Add(pole, null);
                }

            foreach (NetElement netEl in NetList)
                if (netEl is CableRun)
                {
                    CableRun netElC = (CableRun)netEl;
                    Pole pole = netElC.Pole1;
                    pole.DrawSelected(Graph);
                    PolesAdjList[netElC.Pole1].Add(netElC);
                    PolesAdjList[netElC.Pole2].Add(netElC);
                }

            if (PolesAdjList[pole1] == null || PolesAdjList[pole2] == null) return null;

            Queue<Pole> PolesQueue = new Queue<Pole>();
            PolesLen[pole1] = 0;
            // The start pole is its own predecessor, so it is not taken as unreached and the
            // backtrack loop has a defined stopping point.
            Poles[pole1] = pole1;
            PolesQueue.Enqueue(pole1);

            while (PolesQueue.Count > 0)
            {
                Pole pole = PolesQueue.Dequeue();

                foreach (CableRun cr in PolesAdjList[pole])
                {
                    Pole pole0 = cr.Pole1;
                    if (pole0 == pole) pole0 = cr.Pole2;
                    // Cost here is the plain sum of run Lengths, without the 10-per-hop term used
                    // in FindShortestPath.
                    float Len = PolesLen[pole] + 0f + cr.Length;
                    if (Len < PolesLen[pole0])
                    {
                        PolesLen[pole0] = Len;
                        Poles[pole0] = pole;
                        PolesQueue.Enqueue(pole0);
                    }
                }
            }

            if (Poles[pole2] == null) return null;

            ShortPathWeght = PolesLen[pole2];
            ShortestPath = new List<Pole>();
            Pole curPole = pole2;
            // Predecessors are inserted at the front, so the list ends up ordered from pole1 to
            // pole2. For A–B (5) and B–C (7) queried from A to C, the result is [A, B, C] with
            // weight 12.
            ShortestPath.Insert(0, curPole);
            while (curPole != pole1)
            {
                curPole = Poles[curPole];
                ShortestPath.Insert(0, curPole);
            }
            return ShortestPath;
        }

        public void CreatePoleCrList()
        {
            // This replaces any earlier map. Every pole in GeoList gets a list, and each run
            // appears under both of its ends.
            PoleCrList = new Dictionary<Pole, List<CableRun>>();
            foreach (GeoElement geoEl in GeoList)        //Здесь собирается список кабельных пролетов, инцидентных всем опорам
                if (geoEl is Pole)
                {
                    Pole pole = (Pole)geoEl;
                    PoleCrList.Add(pole, new List<CableRun>());
                }

            foreach (NetElement netEl in NetList)
                if (netEl is CableRun)
                {
                    CableRun netElC = (CableRun)netEl;
                    PoleCrList[netElC.Pole1].Add(netElC);
                    PoleCrList[netElC.Pole2].Add(netElC);
                }
        }

        public void AddPoleCrList(List<CableRun> crL)
        {
            // The whole map is built first when it is absent. After that, only runs not already
            // listed are added, so repeated calls with the same runs add no duplicates.
            if (PoleCrList == null) CreatePoleCrList();
            foreach (CableRun cr in crL)
            {
                if (!PoleCrList[cr.Pole1].Contains(cr)) PoleCrList[cr.Pole1].Add(cr);
                if (!PoleCrList[cr.Pole2].Contains(cr)) PoleCrList[cr.Pole2].Add(cr);
            }
        }
        public void AddPoleCrList(Pole p)
        {
            if (PoleCrList == null) CreatePoleCrList();
            // A new empty list is assigned, replacing any runs already recorded for p.
            PoleCrList[p] = new List<CableRun>();
        }
        public void RemPoleCrList(List<CableRun> crL)
        {
            // This does nothing until the map exists. Removing a run that is not listed leaves the
            // list unchanged, because List.Remove just returns false.
            if (PoleCrList == null) return;
            foreach (CableRun cr in crL)
            {
                PoleCrList[cr.Pole1].Remove(cr);
                PoleCrList[cr.Pole2].Remove(cr);
            }
        }
        public bool AnyCableRun()
        {
            return NetList.Find(x => x is CableRun) != null;
        }
        public List<CableRun> PolePath2CrPath(List<Pole> PolePath)
        {
            // A path of N poles gives N-1 runs, in path order; an empty or one-pole path gives an
            // empty list. PoleCrList must already be built and must hold every pole on the path.
            List<CableRun> CableRunPath = new List<CableRun>();
            for (int i = 0; i < PolePath.Count - 1; i++)
            {
                Pole pole1 = PolePath[i];
                Pole pole2 = PolePath[i + 1];

                // The first run at pole1 whose other end is pole2 is taken. When none exists, null
                // is added, so the result still has one slot per hop.
                CableRun cr = PoleCrList[pole1]
                    .Where(x => (x.Pole1 == pole2 || x.Pole2 == pole2))
                    .FirstOrDefault();
                CableRunPath.Add(cr);
            }
            return CableRunPath;
        }

        //работает медленнее предыдущей функции, т.к. перебирает все элементы сети
        public List<CableRun> PolePath2CrPath0(List<Pole> PolePath)
        {
            // Gives the same pairing as PolePath2CrPath without needing PoleCrList. It scans all
            // of NetList for each hop and accepts either orientation of the run.
            List<CableRun> CableRunPath = new List<CableRun>();
            for (int i = 0; i < PolePath.Count - 1; i++)
            {
                Pole pole1 = PolePath[i];
                Pole pole2 = PolePath[i + 1];

                CableRun cr = NetList
                    .Where(x => x is CableRun && (((CableRun)x).Pole1 == pole1 && ((CableRun)x).Pole2 == pole2 || ((CableRun)x).Pole1 == pole2 && ((CableRun)x).Pole2 == pole1))
                    .Select(x => (CableRun)x)
                    .FirstOrDefault();
                CableRunPath.Add(cr);
            }
            return CableRunPath;
        }

        //Алгоритм постепенного добавления домов. Учитывает то, что сначала нужно выбрать опоры охватывающие максимальное количество домов, потом минимизиируя путь к домам вести прокладку.
        public DropNode ConnectHomesUW(List<Home> homeList = null, List<Pole> poleL = null, DropNode dropNode = null, bool newDropNode = false)
        {
            // Homes come from homeList, or otherwise from the selected Home elements; already
            // connected homes are then dropped.
            List<Home> homes = new List<Home>();

            var HomeRunsPerhome = new Dictionary<Home, List<HomeRun>>();

            if (homeList == null)
            {
                if (SelectedElements != null && SelectedElements.Count > 0)
                    homes.AddRange(SelectedElements.FindAll(x => x is Home).Select(x => (Home)x));
            }
            else
                homes.AddRange(homeList);
            homes.RemoveAll(x => x.Connected);

            if (homes == null || homes.Count <= 0)
            {
                ShowInfo("?Не выбраны неподключенные дома");
                return null;
            }


            // Each home's runs are collected once here and reused for every candidate pole.
            foreach (Home home in homes)
                HomeRunsPerhome.Add(home, NetList.FindAll(x => x is HomeRun && ((HomeRun)x).Home == home)
                                                 .Select(x => (HomeRun)x)
                                                 .ToList());
            //Дэлаем доступные для подключения опоры
            if (poleL == null)
                poleL = GeoList.FindAll(x => x is Pole)
                               .Select(x => (Pole)x)
                               .ToList();

            // Unless a new closure is requested, the candidates become the base poles of existing
            // closures, and any poleL passed in is discarded. The closures are the given one, else
            // the selected ones, else all in NetList.
            List<DropNode> dropNodes = new List<DropNode>();

            if (!newDropNode)
            {
                if (dropNode == null)
                {
                    if (SelectedElements != null && SelectedElements.Count > 0)
                        dropNodes.AddRange(SelectedElements.FindAll(x => x is DropNode)
                                                           .Select(x => (DropNode)x));
                    if (dropNodes == null || dropNodes.Count <= 0)
                        dropNodes.AddRange(NetList.FindAll(x => x is DropNode)
                                                  .Select(x => (DropNode)x)
                                                  .ToList());
                }
                else
                    dropNodes.Add(dropNode);

                if (dropNodes == null || dropNodes.Count <= 0)
                {
                    ShowInfo("?Нет дроп муфты, подходящей для подключения");
                    return null;
                }

                poleL = dropNodes.Select(x => x.BasePole).ToList();
            }

            // optLength and optWhLength hold the total weight and the longest absolute route of
            // the best pole so far. numSubs is how many homes that pole reaches.
            float optLength = Params.INFINITY, optWhLength = Params.INFINITY;
            int numSubs = 0;

            Pole pOpt = null;

            foreach (Pole p0 in poleL)
            {
                float totalDropPathLen = 0f;
                float maxDropPathLen = -Params.INFINITY;
                int m = 0;
                foreach (Home h in homes)  // для подключения каждого дома
                {
                    // For each home, the home run giving the lightest route from p0 is chosen.
                    // minAbsDropPathLen is the absolute length of that same route, which is not
                    // necessarily the shortest one.
                    float minDropPathLen = Params.INFINITY, minAbsDropPathLen = Params.INFINITY;
                    foreach (HomeRun hr in HomeRunsPerhome[h]) // пробегаем по всем кабельным пролетам подключения дома
                    {
                        // Weight and length come from the cached all-pairs matrices, plus the home
                        // run's own values below.
                        EvalPolePathWeight(p0, hr.Pole, out float weight, out float length);

                        weight += hr.WeightedLength;
                        length += hr.Length;

                        if (minDropPathLen > weight)
                        {
                            minDropPathLen = weight;
                            minAbsDropPathLen = length;
                        }
                    }
                    // A home counts only if it is reachable and its chosen route is under
                    // DropPathMaxLength. maxDropPathLen tracks the longest counted route.
                    if (minDropPathLen < Params.INFINITY && minAbsDropPathLen < Params.DropPathMaxLength)
                    {
                        totalDropPathLen += minDropPathLen;
                        m++;
                        if (maxDropPathLen < minAbsDropPathLen)
                            maxDropPathLen = minAbsDropPathLen;
                    }
                }
                // Poles that reach fewer homes than the current best, or none at all, are skipped.
                // numSubs is only set after that check, so it never falls.
                if (m < numSubs || m == 0) continue;

                // Reaching more homes wins outright. On a tie, the smaller sum of total weight
                // plus longest route wins. Example: A reaches 3 homes with 120 + 60 = 180 and B
                // reaches 3 with 100 + 90 = 190, so A is kept; a pole reaching 4 homes replaces
                // either.
                if (m > numSubs)
                {
                    optLength = totalDropPathLen;
                    optWhLength = maxDropPathLen;
                    pOpt = p0;
                }
                else
                {  //m == numSubs
                    if (totalDropPathLen + maxDropPathLen < optLength + optWhLength)
                    {
                        optLength = totalDropPathLen;
                        optWhLength = maxDropPathLen;
                        pOpt = p0;
                    }
                }
                numSubs = m;
            }

            // pOpt stays null when no candidate reached even one home.
            if (pOpt == null)
            {
                ShowInfo("?Не удалось построить дроп кластер");
                return null;
            }

            DropNode dropN = null;
            // Either a new closure is created on the chosen pole, or the existing closure whose
            // BasePole is that pole is used.
            if (newDropNode)
                dropN = new DropNode(pOpt);
            else
                dropN = dropNodes.Find(x => x.BasePole == pOpt);

            if (dropN == null)
            {
                ShowInfo("?Нет дроп муфты, подходящей для подключения");
                return null;
            }

            int nSubs = 0;

            // Every home is tried against the chosen closure, including homes that were not
            // counted in scoring. nSubs adds the drop count of each home that connects.
            foreach (Home home in homes)
                if (ConnectHomeUW(home, dropN))
                    nSubs += home.NumberOfDrops;

            if (nSubs == 0)
            {
                ShowInfo("?Не удалось подключить ни одного дома");
                return null;
            }

            // A new closure joins NetList only when at least one home was connected through it.
            if (nSubs > 0 & newDropNode)
                NetList.Add(dropN);

            ShowInfo("Всего подсоединено дропов: ", nSubs);
            return dropN;
        }

        //Отличия от ConnectHomeU - оценка пути до дома ведется по весу, с ограничением длины пути
        public bool ConnectHomeUW(Home home, DropNode dropNode = null, Pole pole = null)
        {
            if (home.Connected)
            {
                ShowInfo("?Дом уже подключен");
                return false;
            }
            // NumberOfConnected is raised once per drop cable created. With DemoVersion set, no
            // further home is connected once it reaches 300.
            if (DemoVersion && NumberOfConnected >= 300)
            {
                ShowInfo("?Достигнут предел числа подключений для версии лайт");
                return false;
            }
            // The candidate closures are the given one, or otherwise every DropNode in NetList.
            List<DropNode> dropNodes = new List<DropNode>();
            if (dropNode == null)
            {
                dropNodes.AddRange(NetList.FindAll(x => x is DropNode)
                .Select(x => (DropNode)x)
                .ToList());
                if (dropNodes == null)
                {
                    ShowInfo("?Нет дроп муфты, подходящей для подключения");
                    return false;
                }
            }
            else
                dropNodes.Add(dropNode);

            List<HomeRun> homeRuns = new List<HomeRun>();
            // Without a pole, every existing home run of the home is a candidate. With a pole,
            // only runs to that pole are candidates, and one is made with CreateHomeRun when none
            // exists.
            if (pole == null)
            {
                homeRuns.AddRange(NetList.FindAll(x => x is HomeRun && ((HomeRun)x).Home == home)
                                          .Select(x => (HomeRun)x)
                                          .ToList());
                if (homeRuns == null)
                {
                    ShowInfo("?Отсутствует пролет к дому. Попробуйте опцию \"Подключить через...\"");
                    return false;
                }
            }
            else
            {
                homeRuns.AddRange(NetList.FindAll(x => x is HomeRun
                              && ((HomeRun)x).Home == home
                              && ((HomeRun)x).Pole == pole)
                              .Select(x => (HomeRun)x)
                              .ToList());
                if (homeRuns == null || homeRuns.Count <= 0)
                    homeRuns.Add(CreateHomeRun(home, pole));

                if (homeRuns == null || homeRuns.Count <= 0)
                {
                    ShowInfo("?Не удается проложить пролет к дому. Попробуйте добавить промежуточную опору");
                    return false;
                }
            }

            float minPathLen = Params.INFINITY, minAbsPathLen = Params.INFINITY;
            HomeRun minHomeRun = null;
            DropNode minDropNode = null;
            List<Pole> minPolePath = null;

            // Every closure is tried with every home run. A route weighs the path from the
            // closure's BasePole to the home run's Pole plus the run's WeightedLength. The
            // lightest route is kept, together with its absolute length and pole path.
            foreach (DropNode dropN in dropNodes)
                foreach (HomeRun homeRun in homeRuns)
                {
                    float length = 0f, length0 = 0f;
                    List<Pole> polePath = EvalPolePathWeight(dropN.BasePole, homeRun.Pole, out length, out length0);

                    length += homeRun.WeightedLength;
                    length0 += homeRun.Length;

                    if (length < minPathLen)
                    {
                        minPathLen = length;
                        minAbsPathLen = length0;
                        minHomeRun = homeRun;
                        minDropNode = dropN;
                        minPolePath = polePath;
                    }
                }

            // No pair improved on the initial Params.INFINITY. The log line includes the address
            // when one is set.
            if (minDropNode == null)
            {
                string msg = "Нет пути для подключения дома " + home.name;
                if (home.Address != null && home.Address != "")
                    msg = msg + ", " + home.Address;
                logPrint(msg);
                return false;
            }

            // The length limit is checked only on the lightest route. When it is exceeded, the
            // home stays unconnected and nothing is changed.
            if (minAbsPathLen > Params.DropPathMaxLength)
            {
                string msg = "Слишком длинный путь для подключения дома " + home.name;
                if (home.Address != null && home.Address != "")
                    msg = msg + ", " + home.Address;
                logPrint(msg);
                return false;
            }

            // The home and the closure's counters are updated before any cable is created.
            home.ConnectionPoint = minHomeRun.ConnectionPoint;
            home.Connected = true;
            minDropNode.NumberOfSubs += home.NumberOfSubscribers;
            minDropNode.NumberOfHomes++;

            // One cable is made per drop index i, but only when DefNumberOfSignals gives a
            // positive count. Each cable carries the pole path and its runs from PolePath2CrPath,
            // and is added to both the closure and NetList.
            for (int i = 0; i < home.NumberOfDrops; i++)
            {
                int numberOfSignals = DefNumberOfSignals(i, home.NumberOfSubscribers);

                if (numberOfSignals > 0)
                {
                    DropCable dropCable = new DropCable(minDropNode, home, minPolePath, PolePath2CrPath(minPolePath), minHomeRun, numberOfSignals, i);
                    minDropNode.DropCables.Add(dropCable);
                    NetList.Add(dropCable);
                    NumberOfConnected++;
                }
            }
            // Update is called once, after all of this home's cables have been added.
            minDropNode.Update();

            return true;
        }

        /// <summary>
        /// Алгоритм постепенного добавления домов. Учитывает то, что сначала нужно выбрать опоры охватывающие максимальное количество домов, потом минимизиируя путь к домам вести прокладку.
        /// </summary>
        public DropNode ConnectHomesU(List<Home> homeList = null, List<Pole> poleL = null, DropNode dropNode = null, bool newDropNode = false)
        {
            // Gathering of homes, runs and candidate poles matches ConnectHomesUW; only the
            // scoring and the per-home connect call differ.
            List<Home> homes = new List<Home>();

            var HomeRunsPerhome = new Dictionary<Home, List<HomeRun>>();

            if (homeList == null)
            {
                if (SelectedElements != null && SelectedElements.Count > 0)
                    homes.AddRange(SelectedElements.FindAll(x => x is Home).Select(x => (Home)x));
            }
            else
                homes.AddRange(homeList);
            homes.RemoveAll(x => x.Connected);

            if (homes == null || homes.Count <= 0)
            {
                ShowInfo("?Не выбраны неподключенные дома");
                return null;
            }


            foreach (Home home in homes)
                HomeRunsPerhome.Add(home, NetList.FindAll(x => x is HomeRun && ((HomeRun)x).Home == home)
                                                 .Select(x => (HomeRun)x)
                                                 .ToList());
            //Дэлаем доступные для подключения опоры
            if (poleL == null)
                poleL = GeoList.FindAll(x => x is Pole)
                               .Select(x => (Pole)x)
                               .ToList();

            List<DropNode> dropNodes = new List<DropNode>();

            if (!newDropNode)
            {
                if (dropNode == null)
                {
                    if (SelectedElements != null && SelectedElements.Count > 0)
                        dropNodes.AddRange(SelectedElements.FindAll(x => x is DropNode)
                                                           .Select(x => (DropNode)x));
                    if (dropNodes == null || dropNodes.Count <= 0)
                        dropNodes.AddRange(NetList.FindAll(x => x is DropNode)
                                                  .Select(x => (DropNode)x)
                                                  .ToList());
                }
                else
                    dropNodes.Add(dropNode);

                if (dropNodes == null || dropNodes.Count <= 0)
                {
                    ShowInfo("?Нет дроп муфты, подходящей для подключения");
                    return null;
                }

                poleL = dropNodes.Select(x => x.BasePole).ToList();
            }

            float optLength = Params.INFINITY;
            int numSubs = 0;

            Pole pOpt = null;

            // A home's value is EvalPolesDist to the home run's pole plus the run's
            // WeightedLength, taking the smallest over the home's runs. A home counts when that
            // value is below 315. More homes wins, and ties go to the smaller sum alone.
            foreach (Pole p0 in poleL)
            {
                float sumLength = 0f;
                int m = 0;
                foreach (Home h in homes)
                {
                    float minLength = Params.INFINITY;
                    foreach (HomeRun hr in HomeRunsPerhome[h])
                    {
                        float length = EvalPolesDist(p0, hr.Pole) + hr.WeightedLength;
                        if (minLength > length)
                            minLength = length;
                    }
                    if (minLength < 315f)
                    {
                        sumLength += minLength;
                        m++;
                    }
                }
                // A pole that counted no homes has a sum of 0, which is replaced here by
                // Params.INFINITY + 1 before comparison.
                if (sumLength < 0.1)
                    sumLength = Params.INFINITY + 1;
                // Unlike ConnectHomesUW, m == 0 is not skipped here, so such a pole goes on to the
                // tie comparison.
                if (m < numSubs) continue;

                if (m > numSubs)
                {
                    optLength = sumLength;
                    pOpt = p0;
                }
                if (m == numSubs)
                {
                    if (optLength > sumLength)
                    {
                        optLength = sumLength;
                        pOpt = p0;
                    }
                }
                numSubs = m;
            }

            if (pOpt == null)
            {
                ShowInfo("?Не удалось построить дроп кластер");
                return null;
            }

            DropNode dropN = null;
            if (newDropNode)
                dropN = new DropNode(pOpt);
            else
                dropN = dropNodes.Find(x => x.BasePole == pOpt);

            if (dropN == null)
            {
                ShowInfo("?Нет дроп муфты, подходящей для подключения");
                return null;
            }

            int nSubs = 0;

            // Each home is passed to ConnectHomeU with the chosen closure; a true result adds that
            // home's NumberOfDrops.
            foreach (Home home in homes)
                if (ConnectHomeU(home, dropN))
                    nSubs += home.NumberOfDrops;

            if (nSubs == 0)
            {
                ShowInfo("?Не удалось подключить ни одного дома");
                return null;
            }

            if (nSubs > 0 & newDropNode)
                NetList.Add(dropN);

            ShowInfo("Всего подсоединено дропов: ", nSubs);
            return dropN;
        }


        public List<Pole> EvalPolePathWeight(Pole p1, Pole p2, out float weight, out float length)
        {
            // The same pole gives zero weight and length and a one-pole path, without touching the
            // cache.
            if (p1 == p2)
            {
                weight = 0f;
                length = 0f;
                return new List<Pole> { p1 };
            }

            // The matrices are built while PolesDist is null or holds EvalPolesDist's lengths, and
            // are reused on later calls. GenerateHomeRuns(null, null) runs before they are built.
            if (PolesDist == null || PolesDistByLength)
            {
                PolesDistByLength = false;
                GenerateHomeRuns(null, null);

                var poleL = GeoList.FindAll(x => x is Pole)
                          .Select(x => (Pole)x)
                          .ToList();

                // PolesDict gives each pole its index into the square matrices, in GeoList order.
                PolesDict = new Dictionary<Pole, int>();
                int i = 0;
                foreach (Pole pl in poleL)
                    PolesDict.Add(pl, i++);

                // Every pair starts at Params.INFINITY with no next hop. The diagonal is not set
                // to 0 here; the same-pole case is handled above instead.
                PolesDist = new float[poleL.Count, poleL.Count];
                PolesNext = new Pole[poleL.Count, poleL.Count];
                for (int k = 0; k < i; k++)
                    for (int m = 0; m < i; m++)
                    {
                        PolesDist[k, m] = Params.INFINITY;
                        PolesNext[k, m] = null;
                    }

                var crL = NetList.FindAll(x => x is CableRun)
                                  .Select(x => (CableRun)x)
                                  .ToList();
                foreach (CableRun cr in crL)
                {
                    // Direct runs fill both directions with cr.Weight, and the next hop is the far
                    // pole. When several runs join the same two poles, the last one in NetList
                    // wins.
                    int k = PolesDict[cr.Pole1];
                    int m = PolesDict[cr.Pole2];

                    PolesDist[k, m] = cr.Weight;
                    PolesDist[m, k] = cr.Weight;

                    PolesNext[k, m] = poleL[m];
                    PolesNext[m, k] = poleL[k];
                }

                // Floyd–Warshall with k as the intermediate pole. Example: A–B weight 5 and B–C
                // weight 7 give, at k = B, Dist[A,C] = 12 and Next[A,C] = Next[A,B], which is B.
                for (int k = 0; k < i; k++)
                    for (int m = 0; m < i; m++)
                        for (int c = 0; c < i; c++)
                            if (PolesDist[m, k] < Params.INFINITY && PolesDist[k, c] < Params.INFINITY && PolesDist[m, c] > PolesDist[m, k] + PolesDist[k, c])
                            {
                                PolesDist[m, c] = PolesDist[m, k] + PolesDist[k, c];
                                PolesNext[m, c] = PolesNext[m, k];
                            }
            }

            // The value is read from the weights this method filled in.
            weight = PolesDist[PolesDict[p1], PolesDict[p2]];

            length = 0f;
            // An unreachable pair returns null, with length 0 and the weight left at its cached
            // value.
            if (weight >= Params.INFINITY) return null;

            // length is the plain sum of run Lengths along the reconstructed path. Any exception
            // while summing leaves it at 0.
            List<Pole> path = GetPath(p1, p2);
            try
            {
                length = PolePathLength(path);
            }
            catch { }
            return path;
        }


        //только алгоритм Флойда
        public List<Pole> GetPath(Pole p1, Pole p2)
        {
            // The path is built by following the next-hop matrix from p1 until p2 is reached. It
            // needs the cache to be built already and returns null when no next hop is stored for
            // the pair.
            if (PolesNext[PolesDict[p1], PolesDict[p2]] == null)
                return null;

            List<Pole> path = new List<Pole> { p1 };
            while (p1 != p2)
            {
                p1 = PolesNext[PolesDict[p1], PolesDict[p2]];
                path.Add(p1);
            }
            return path;
        }

        public float PolePathLength(List<Pole> path)
        {
            float length = 0f;

            // A null or one-pole path gives 0. Otherwise the Lengths of the runs from
            // PolePath2CrPath are summed, so PoleCrList must be built.
            if (path != null && path.Count > 1)
            {
                List<CableRun> crL = PolePath2CrPath(path);
                if (crL != null && crL.Count > 0)
                    crL.ForEach(x => length += x.Length);
            }
            return length;
        }

        public float EvalPolesDist(Pole p1, Pole p2)
        {
            // This is the same lazy build as EvalPolePathWeight, but with a zero diagonal, edges
            // set to cr.Length, and the intermediate c in the outer loop. Both methods write the
            // same fields, so PolesDistByLength tells which of them filled the cache, and each
            // rebuilds it when the other did.
            if (PolesDist == null || !PolesDistByLength)
            {
                PolesDistByLength = true;
                GenerateHomeRuns(null, null);

                //Дэлаем доступные для подключения опоры
                var poleL = GeoList.FindAll(x => x is Pole)
                          .Select(x => (Pole)x)
                          .ToList();

                PolesDict = new Dictionary<Pole, int>();
                int i = 0;
                foreach (Pole pl in poleL)
                    PolesDict.Add(pl, i++);

                PolesDist = new float[poleL.Count, poleL.Count];
                PolesNext = new Pole[poleL.Count, poleL.Count];

                for (int k = 0; k < i; k++)
                {
                    for (int m = 0; m < i; m++)
                    {
                        PolesDist[k, m] = Params.INFINITY;
                        PolesNext[k, m] = null;
                    }
                    PolesDist[k, k] = 0;
                }

                var crL = NetList.FindAll(x => x is CableRun)
                                  .Select(x => (CableRun)x)
                                  .ToList();

                foreach (CableRun cr in crL)
                {
                    int k = PolesDict[cr.Pole1];
                    int m = PolesDict[cr.Pole2];

                    PolesDist[k, m] = cr.Length;
                    PolesDist[m, k] = cr.Length;

                    PolesNext[k, m] = poleL[m];
                    PolesNext[m, k] = poleL[k];
                }


                for (int c = 0; c < i; c++)
                    for (int k = 0; k < i; k++)
                        for (int m = 0; m < i; m++)
                            if (PolesDist[k, c] < Params.INFINITY && PolesDist[c, m] < Params.INFINITY && PolesDist[k, m] > PolesDist[k, c] + PolesDist[c, m])
                            {
                                PolesDist[k, m] = PolesDist[k, c] + PolesDist[c, m];
                                PolesNext[k, m] = PolesNext[k, c];
                            }
            }

            // The result is Params.INFINITY when the poles are not joined by any chain of runs.
            float dist = PolesDist[PolesDict[p1], PolesDict[p2]];
            return dist;
        }

    }

}
