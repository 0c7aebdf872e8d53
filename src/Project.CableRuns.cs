/*
 * Builds and edits the project's overhead network: cable runs between poles, messenger runs, and
 * feeder and distribution cables, all kept in NetList, while homes, poles, streets and crosses sit
 * in GeoList. Generation pairs each pole with nearby poles whose span misses every home outline,
 * prunes sharp doubling back against existing and new runs, then adds the survivors to NetList and
 * AddPoleCrList and clears PolesDist. Every delete scans NetList for elements that reference the
 * target and refuses with a ShowInfo message if any exist. Cables are laid by joining shortest
 * pole paths between consecutive key poles and turning the pole path into cable runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace GartaRex
{
    //Класс описывает проект сети
    public partial class Project
    {
        //целевая функция для создания пролетов трасс
        public void GenerateClusterCableRuns(List<Home> homeL, List<Pole> poleL)
        {
            // Runs between two non-"столб" poles; only these are later checked for doubling back.
            List<CableRun> crL = new List<CableRun>();//Cписок пролетов между парами опор
            // Runs from a "столб" pole; they skip the doubling-back check and are appended
            // afterwards.
            List<CableRun> crL2 = new List<CableRun>();//Cписок пролетов к столбам
            for (int k = 0; k < poleL.Count; k++)
            {
                var P = poleL[k];
                // A "столб" pole gets at most one new run, to its nearest eligible pole; other
                // poles get a run to every eligible neighbour.
                if (P.type == "столб")
                {
                    // Candidates must lie within Params.CableRunMaxLength, have no run in NetList
                    // yet, cross no home, not both be OnTrace, and not be "столб". The last
                    // condition also drops P itself, whose distance 0 would otherwise pass.
                    var cr2 = poleL.Where(x => MathX.Distance(P.Coords, x.Coords) <= Params.CableRunMaxLength//если опоры близко
                    && !ExistCableRun(P, x)//и между опорами ещё нет пролёта
                    && !CrossHome(P.Coords, x.Coords)//и новый пролёт не пересекает дома
                    && (!P.OnTrace || !x.OnTrace)
                    && x.type != "столб") //"столб" может соединиться только с опорой другого типа
                    .OrderBy(x => MathX.Distance(P.Coords, x.Coords)) //client selects the nearest pole
                    .Select(x => new CableRun(P, x))
                    .FirstOrDefault();
                    if (cr2 != null) crL2.Add(cr2);
                }
                else
                {
                    // The IndexOf(x) > k test makes each unordered pair appear once and excludes P
                    // itself. Example: poles 0 and 3 are paired only while k = 0.
                    var CRL = poleL.Where(x => MathX.Distance(P.Coords, x.Coords) <= Params.CableRunMaxLength//если опоры близко
                    && poleL.IndexOf(x) > k  //рассматриваем только опоры с большим номером!
                    && !ExistCableRun(P, x)//и между опорами ещё нет пролёта
                    && !CrossHome(P.Coords, x.Coords)//и новый пролёт не пересекает дома
                    && (!P.OnTrace || !x.OnTrace)
                    && x.type != "столб")
                    .OrderBy(x => MathX.Distance(P.Coords, x.Coords))
                    .Select(x => new CableRun(P, x))
                    .ToList();

                    crL.AddRange(CRL);
                }
            }
            // Only crL is pruned here, so runs to "столб" poles are kept even if they double back.
            crL = CheckDegeneratePaths(crL);
            crL.AddRange(crL2);
            ShowInfo("Всего сгенерировано пролетов трасс: ", crL.Count);
            // The test is <= 5, so a run of exactly 5 m counts as short.
            ShowInfo("Коротких пролетов (меньше 5м): ", crL.FindAll(x => x.Length <= 5).Count());

            NetList.AddRange(crL);//добавляем эти пролёты в список сетевых элементов
            AddPoleCrList(crL);

            // PolesDist is cleared only when at least one run was added, so an empty pass keeps
            // the current table.
            if (crL.Count > 0)
            {
                //если добавлены новые пролёты - сбрасываем таблицу расстояний
                PolesDist = null;
            }
        }

        //target function - checks if cable run is too wrapped round existing cable runs
        public List<CableRun> CheckDegeneratePaths(List<CableRun> CRList)
        {
            // Snapshot of the runs already in the network; these can block new runs but are never
            // removed here.
            List<CableRun> existCR = NetList.FindAll(x => x is CableRun).Select(x => (CableRun)x).ToList();
            // Every new run starts unmarked; a run's mark is only ever set to true.
            Dictionary<CableRun, bool> CRbad = new Dictionary<CableRun, bool>();
            foreach (CableRun cr in CRList)
            {
                CRbad[cr] = false;
            }
            foreach (CableRun cr in CRList)
            {
                if (CRbad[cr]) continue;//если уже получилось запретить - нет смысла дальше рассматривать
                foreach (CableRun cr2 in existCR)//сравниваем с уже существующими пролётами
                {
                    if (cr == cr2) continue;
                    // Only runs that share at least one pole are compared.
                    if (cr.Pole1 != cr2.Pole1 && cr.Pole1 != cr2.Pole2
                    && cr.Pole2 != cr2.Pole1 && cr.Pole2 != cr2.Pole2) continue;
                    float d = LineTurnAngle(cr, cr2);
                    // Against an existing run, only the new run can be marked, and only when it is
                    // the longer one. Example: a new 40 m run at angle 160 to an existing 30 m run
                    // is marked.
                    if (d > 150 && cr.Length > cr2.Length) CRbad[cr] = true;

                }
                if (CRbad[cr]) continue;
                foreach (CableRun cr2 in CRList)//сравниваем с новыми пролётами
                {
                    if (cr == cr2) continue;
                    // A run already marked no longer eliminates others, so a chain of
                    // near-reversals removes runs one at a time.
                    if (CRbad[cr2]) continue;
                    if (cr.Pole1 != cr2.Pole1 && cr.Pole1 != cr2.Pole2
                    && cr.Pole2 != cr2.Pole1 && cr.Pole2 != cr2.Pole2) continue;
                    float d = LineTurnAngle(cr, cr2);
                    // When lengths are equal, the else branch marks cr2, so the run from the outer
                    // loop survives. Example: two 30 m runs at angle 170 keep cr and mark cr2.
                    if (d > 150)
                        if (cr.Length > cr2.Length) CRbad[cr] = true;
                        else CRbad[cr2] = true;

                }
            }
            // Marked runs with Weight of 10000 or more are kept. RemoveAll changes the caller's
            // list in place, and that same list is returned.
            CRList.RemoveAll(x => CRbad[x] && x.Weight < 10000);
            return CRList;
        }

        //функция, определяет "испортит ли этот пролет внешний вид проекта"
        public float CableRunBadness(CableRun cr)
        {
            // The score starts at the span length; lower is better, and ReviseStolbCableTraces
            // accepts below 49.
            float w = cr.Length;
            Pole p1 = cr.Pole1;
            Pole p2 = cr.Pole2;
            //получаем признак пересечения домов 
            if (CrossHome(p1.Coords, p2.Coords)) //если пролёт пересекает здания - штрафуем
            {
                // Crossing a home adds 100 and returns at once, so street bonuses and penalties
                // are not applied. Example: a 30 m span across a home scores 130.
                w = w + 100;
                return w;
            }
            else
            {
                PointF[] p_1;
                PointF[] p_2;
                float d = 0;
                // For each street segment within 15 of the pole that ParallelSegments reports as
                // parallel to the span, the score drops by 10 and rises by the returned d.
                if (FindStreetSegment(p1.Coords, out p_1, out p_2)) //выполняем вычисления только если опора на улице
                {
                    for (int k = 0; k < p_1.Length; k++) if (MathX.ParallelSegments(p1.Coords, p2.Coords, p_1[k], p_2[k], out d)) w = w - 10 + d;
                }
                // The same check runs for the second pole, so a street segment near both ends is
                // counted twice.
                if (FindStreetSegment(p2.Coords, out p_1, out p_2))
                {//выполняем вычисления только если опора на улице
                    for (int k = 0; k < p_1.Length; k++) if (MathX.ParallelSegments(p1.Coords, p2.Coords, p_1[k], p_2[k], out d)) w = w - 10 + d;
                }
                // The street-crossing count is stored on the run as a side effect of scoring.
                cr.CrossedStreets = CrossStreetSegment(p1.Coords, p2.Coords);
                // Each crossed street segment adds 19. Example: a 30 m span parallel to a street
                // at both ends with d = 2 and one crossing scores 30 - 10 + 2 - 10 + 2 + 19 = 33.
                w += 19 * cr.CrossedStreets;
                return w;
            }
        }

        //пересмотр пролётов, присоединённых к столбам
        public void ReviseStolbCableTraces()
        {
            // Runs joining two "столб" poles are deleted first; DeleteCableRun leaves any that
            // still carry network elements.
            var scrl = NetList.FindAll(x => x is CableRun
            && ((CableRun)x).Pole1.type == "столб"
            && ((CableRun)x).Pole2.type == "столб").Select(x => (CableRun)x).ToList();
            scrl.ForEach(x => DeleteCableRun(x));
            foreach (GeoElement ge in GeoList)
            {
                if (ge is Pole && ((Pole)ge).type == "столб")
                {
                    Pole p2;
                    Pole stolb = (Pole)ge;
                    // All runs touching this "столб" pole, shortest first; ToList fixes the set
                    // before deletions change NetList.
                    var CRL = NetList.Where(ne => ne is CableRun && ConnectedCableRun((CableRun)ne, stolb, out p2))
                    .OrderBy(ne => ((CableRun)ne).Length)
                    .Select(ne => (CableRun)ne)
                    .ToList();
                    if (CRL != null && CRL.Count > 0)
                    {
                        //оставляем только самый короткий пролёт к столбу
                        CRL.Remove(CRL[0]);
                        foreach (CableRun cr in CRL)
                        {
                            DeleteCableRun(cr);
                        }
                    }
                    else
                    {
                        //присоединяем столб к ближайшей опоре другого типа
                        var nearest = GeoList.Where(g => g is Pole && ((Pole)g).type != "столб")
                        .OrderBy(g => MathX.Distance(((Pole)g).Coords, stolb.Coords))
                        .Select(g => (Pole)g)
                        .FirstOrDefault();
                        if (nearest != null)
                        {
                            // This run is built only for scoring and is not added to NetList;
                            // AddCableRun creates a separate run.
                            CableRun cr = new CableRun(nearest, stolb);
                            // The limit is strict. Example: a 35 m span with no street effects
                            // scores 35 and is added, while a 30 m span with one crossing scores
                            // 49 and is not.
                            if (CableRunBadness(cr) < 49) AddCableRun(nearest, stolb);
                        }
                    }
                }
            }
        }

        //проверка, присоединён ли пролёт к опоре; p2 - опора на другом конце
        public bool ConnectedCableRun(CableRun cr, Pole p1, out Pole p2)
        {
            // Poles are matched by reference; p2 is null whenever false is returned.
            if (p1 == cr.Pole1)
            {
                p2 = cr.Pole2;
                return true;
            }
            else if (p1 == cr.Pole2)
            {
                p2 = cr.Pole1;
                return true;
            }
            else
            {
                p2 = null;
                return false;
            }
        }

        //проверка, пересекает ли отрезок контур какого-либо дома
        public bool CrossHome(PointF pnt1, PointF pnt2)
        {
            // Every home in GeoList is tested, so the cost grows with the number of homes times
            // their outline points.
            foreach (GeoElement ge in GeoList)
            {
                if (ge is Home)
                {
                    Home H = (Home)ge;
                    //перебираем стороны контура дома
                    for (int k = 0; k < H.FloorPlan.Length - 1; k++)
                    {
                        var x3 = H.FloorPlan[k];
                        var x4 = H.FloorPlan[k + 1];
                        if (MathX.CrossSegment(pnt1, pnt2, x3, x4)) return true;
                    }
                }
            }
            return false;
        }

        //определяет число пересечений пролёта улиц
        public int CrossStreetSegment(PointF pnt1, PointF pnt2)
        {
            int c = 0;
            foreach (GeoElement ge in GeoList)
            {
                if (ge is Street)
                {
                    Street S = (Street)ge;
                    //перебираем дуги, входящие в улицу
                    for (int k = 0; k < S.StreetWayPoints.Length - 1; k++)
                    {
                        var x3 = S.StreetWayPoints[k];
                        var x4 = S.StreetWayPoints[k + 1];
                        //если улицы пересекаются
                        if (MathX.CrossSegment(pnt1, pnt2, x3, x4)) c++;
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// Counts the cable runs in NetList whose pole-to-pole segment crosses the given segment.
        /// </summary>
        public int CrossCableRun(PointF pnt1, PointF pnt2)
        {
            int k = 0;

            foreach (NetElement ne in NetList)
            {
                if (ne is CableRun)
                {
                    CableRun CR = (CableRun)ne;
                    var x3 = CR.Pole1.Coords;
                    var x4 = CR.Pole2.Coords;
                    //если пролёты пересекаются
                    if (MathX.CrossSegment(pnt1, pnt2, x3, x4)) k++;
                }
            }
            return k;
        }

        /// <summary>
        /// s1[i] and s2[i] are the end points of the i-th street segment within 15 of the point.
        /// Both arrays are always created, even when false is returned.
        /// </summary>
        public bool FindStreetSegment(PointF point, out PointF[] s1, out PointF[] s2)
        {
            List<PointF> p1 = new List<PointF>();
            List<PointF> p2 = new List<PointF>();
            foreach (GeoElement ge in GeoList)
            {
                //перебираем все улицы
                if (ge is Street)
                {
                    Street S = (Street)ge;
                    //перебираем все дуги, входящие в улицу
                    for (int k = 0; k < S.StreetWayPoints.Length - 1; k++)
                    {
                        var x3 = S.StreetWayPoints[k];
                        var x4 = S.StreetWayPoints[k + 1];
                        if (MathX.DistanceToSegment(point, x3, x4) < 15)
                        {
                            p1.Add(x3);
                            p2.Add(x4);
                        }
                    }
                }
            }
            s1 = p1.ToArray();
            s2 = p2.ToArray();
            if (p1.Count > 0) return true; else return false;
        }



        //удалить ближайший пролёт трасса из сети
        public void DeletePointedCableRun(PointF pnt)
        {
            foreach (NetElement ne in NetList)
            {
                if (ne is CableRun)
                {
                    var cr = (CableRun)ne;
                    // The first run within 1 unit of the click is taken, in NetList order.
                    if (CheckCableRun(cr, pnt))
                    {
                        DeleteCableRun(cr);
                        // Leaving right after deleting stops the foreach, because enumerating a
                        // List after Remove throws InvalidOperationException. The method also
                        // stops when deletion was refused.
                        return;
                    }
                }
            }
        }

        //удаление пролёта трассы
        public void DeleteCableRun(CableRun cr)
        {
            // Deletion is blocked by a messenger or transition run on this run, a feeder cable
            // with a FeederRun on it, or a distribution or drop cable whose pole list has both
            // poles next to each other.
            bool ok = true;
            foreach (NetElement ne in NetList)
            {
                if (ne is MessengerRun)
                {
                    var cr1 = ((MessengerRun)ne).CableRun;//трасса, с которой соединен пролет троса
                    if (cr1 == cr) ok = false;
                }
                else if (ne is TransRun)
                {
                    var cr1 = ((TransRun)ne).CableRun;//трасса, с которой соединен переход
                    if (cr1 == cr) ok = false;
                }
                else if (ne is FeederCable)
                {
                    var fc = (FeederCable)ne;
                    if (fc.FRList.Find(x => x.CableRun == cr) != null) ok = false;
                }
                else if (ne is DistrCable)
                {
                    var dc = (DistrCable)ne;
                    // IndexOf finds the first occurrence of each pole. Example: with PolesList [A,
                    // B, C], run A–B gives indices 0 and 1 and is blocked, while run A–C gives 0
                    // and 2 and is allowed.
                    if (dc.PolesList.Contains(cr.Pole1) && dc.PolesList.Contains(cr.Pole2))//проверяем, если пролет соединяет опоры по распред кабелю
                    {
                        int p1 = dc.PolesList.IndexOf(cr.Pole1);
                        int p2 = dc.PolesList.IndexOf(cr.Pole2);
                        if (Math.Abs(p2 - p1) == 1) ok = false;
                    }
                }
                else if (ne is DropCable)
                {
                    var dc = (DropCable)ne;
                    if (dc.PolesList.Contains(cr.Pole1) && dc.PolesList.Contains(cr.Pole2))//проверяем, если пролет соединяет опоры по абонентскому кабелю
                    {
                        int p1 = dc.PolesList.IndexOf(cr.Pole1);
                        int p2 = dc.PolesList.IndexOf(cr.Pole2);
                        if (Math.Abs(p2 - p1) == 1) ok = false;
                    }
                }
            }
            if (ok)
            {
                // The pole-to-run lists are updated before the run leaves NetList, and PolesDist
                // is cleared because the pole graph changed.
                RemPoleCrList(new List<CableRun>() { cr });
                NetList.Remove(cr);
                PolesDist = null;
            }
            else ShowInfo("?Сначала удалите элементы сети из этого пролета", null);
        }

        //удалить весь трассы из списка
        public void ClearCableRuns()
        {
            // ToList takes a snapshot so deletions do not break enumeration; runs that carry
            // elements remain, each raising its own message.
            NetList.FindAll(x => x is CableRun).Select(x => (CableRun)x).ToList().ForEach(x => DeleteCableRun(x));
        }

        //удалить весь лист отвода из списка
        public void ClearHomeRuns(List<Home> hl)
        {
            foreach (var h in hl)
            {
                // ToList takes a snapshot before DeleteHomeRun changes NetList.
                var hrl = NetList.FindAll(x => x is HomeRun && ((HomeRun)x).Home == h).Select(x => (HomeRun)x).ToList();
                hrl.ForEach(x => DeleteHomeRun(x));
            }
        }

        //удалить весь лист отвода из списка
        public void ClearHomeRuns()
        {
            NetList.FindAll(x => x is HomeRun).Select(x => (HomeRun)x).ToList().ForEach(x => DeleteHomeRun(x));
        }
        //удаление листа отвода
        public void DeleteHomeRun(HomeRun hr)
        {
            // A home run is kept while any drop cable refers to it.
            bool ok = true;
            foreach (NetElement ne in NetList)
            {
                if (ne is DropCable)
                {
                    var dc = (DropCable)ne;
                    if (dc.HomeRun == hr) ok = false;
                }
            }
            if (ok) NetList.Remove(hr);
            else ShowInfo("?Отвод к дому содержит эелементы сети", null);
        }
        public bool AddCableRun(Pole p1, Pole p2)
        {
            // Existence is checked in both directions, so A–B and B–A count as the same run.
            if (ExistCableRun(p1, p2)) return false;
            CableRun cr = new CableRun(p1, p2);

            NetList.Add(cr);
            // Pole lists and PolesDist are updated only when a run is really added.
            AddPoleCrList(new List<CableRun>() { cr });//add crs to dictionary "key pole:conn. cable run list"
            PolesDist = null;
            return true;
        }

        //проверка пролета
        public bool ExistCableRun(Pole p1, Pole p2)
        {
            return NetList.Find(x => (x is CableRun) &&
            (
            (((CableRun)x).Pole1 == p1 && ((CableRun)x).Pole2 == p2)
            || (((CableRun)x).Pole1 == p2 && ((CableRun)x).Pole2 == p1)
            )) != null;
        }

        //проверка пролёта трассы из сети
        public bool CheckCableRun(CableRun cr, PointF pnt)
        {
            // The point must lie within 1 unit of the span's segment to select it.
            return MathX.DistanceToSegment(pnt, cr.Pole1.Coords, cr.Pole2.Coords) < 1;
        }

        //проверка пролёта раб. кабеля из сети
        public bool CheckDistrCable(DistrCable dc, PointF pnt)
        {
            // The minimum distance is taken over every segment of DrawPath; with fewer than two
            // points the loop does not run and Params.INFINITY is compared to 1.
            float d = Params.INFINITY;
            for (int k = 0; k < dc.DrawPath.Count - 1; k++)
                d = (float)Math.Min(d, MathX.DistanceToSegment(pnt, dc.DrawPath[k], dc.DrawPath[k + 1]));
            return d < 1;
        }

        //удаление опоры
        public void DeletePole(Pole p)
        {
            // A pole is blocked while any cable run ends at it or any DistrNode, JunctionNode or
            // DropNode uses it as BasePole.
            bool ok = NetList.TrueForAll(x => !(x is CableRun) ||
            (((CableRun)x).Pole1 != p && ((CableRun)x).Pole2 != p));
            ok = ok && NetList.TrueForAll(x => !(x is DistrNode) ||
            ((DistrNode)x).BasePole != p);
            ok = ok && NetList.TrueForAll(x => !(x is JunctionNode) ||
            ((JunctionNode)x).BasePole != p);
            ok = ok && NetList.TrueForAll(x => !(x is DropNode) ||
            ((DropNode)x).BasePole != p);

            if (!ok)
            {
                ShowInfo("?Сначала удалите элементы сети привязанные к этой опоре", null);
            }
            else
            {
                // Home runs to the pole are removed directly, without the drop-cable check done in
                // DeleteHomeRun.
                var hrl = NetList.FindAll(x => x is HomeRun && ((HomeRun)x).Pole == p).ToList();
                hrl.ForEach(x => NetList.Remove(x));
                GeoList.Remove(p);
                NumberOfPoles--;
            }
        }

        //удаление дома
        public void DeleteHome(Home h)
        {
            DisconnectHome(h);
            var hrl = NetList.FindAll(x => x is HomeRun && ((HomeRun)x).Home == h).Select(x => (HomeRun)x).ToList();
            // DeleteHomeRun can refuse, but the home is still removed from GeoList and the
            // counters are reduced in any case.
            hrl.ForEach(x => DeleteHomeRun(x));
            GeoList.Remove(h);
            NumberOfHomes--;
            NumberOfAppartment -= h.NumberOfAppartments;
            NumberOfSubscribers -= h.NumberOfSubscribers;
        }

        public void DebugPrint()
        {
            // setNames is called before printing; then each DropNode's descr is written, followed
            // by the name and length of each of its drop cables.
            setNames();
            NetList.ForEach(x =>
            {
                if (x is DropNode)
                {
                    Stat.PrintStat(((DropNode)x).descr);
                    foreach (DropCable dc in ((DropNode)x).DropCables)
                    {
                        Stat.PrintStat(dc.name, dc.DropCableLength());
                    }
                }
            });
            Stat.close();
        }

        /// <summary>
        /// Adds or removes a cross in GeoList without any dependency check.
        /// </summary>
        public void AddCross(Cross cr)
        {
            GeoList.Add(cr);
        }

        public void RemoveCross(Cross cr)
        {
            GeoList.Remove(cr);
        }

        public void Clear_FeederCables()
        {
            // All feeder cables are removed at once with no dependency check, and the view is
            // redrawn.
            NetList.RemoveAll(x => x is FeederCable);
            Redraw(Graph);
        }

        public void Clear_Messenger()
        {
            // Messenger segments, messenger runs and transition runs are all cleared, so
            // generation always starts from none.
            NetList.RemoveAll(n => n is MessengerSegment);
            NetList.RemoveAll(n => n is MessengerRun);
            NetList.RemoveAll(n => n is TransRun);
            Redraw(Graph);
        }

        /// <summary>
        /// Messenger runs are rebuilt from scratch: a run gets one when drop or wrap-type
        /// distribution cables follow it and no feeder or ADSS distribution cable does.
        /// </summary>
        public void Generate_MessengerRuns()
        {
            Clear_Messenger();

            List<MessengerRun> MRl = new List<MessengerRun>();
            List<TransRun> Tl = new List<TransRun>();
            //формирование пролетов СОС
            foreach (NetElement ne in NetList)
                if (ne is CableRun)
                {
                    CableRun cr = (CableRun)ne;
                    int mr = NetList.Where(x => x is MessengerRun && ((MessengerRun)x).CableRun == cr).Count();
                    // A run that carries a feeder cable gets no messenger.
                    int fr = NetList.FindAll(x => x is FeederCable &&
                                         ((FeederCable)x).FRList.Find(y => y.CableRun == cr) != null).Count();
                    if (fr + mr > 0) continue;

                    //формируем пролет СОС, если трасса проходит вдоль этого кабеля
                    int abon = 0;
                    int dist = 0;
                    int wrap = 0;
                    foreach (NetElement n in NetList)
                    {
                        if (n is DropCable)
                        {
                            var dc = (DropCable)n;
                            if (CrBelongToPath(cr, dc.PolesList)) abon++;
                        }
                        if (n is DistrCable)
                        {
                            var dc = (DistrCable)n;
                            if (CrBelongToPath(cr, dc.PolesList))
                            {
                                if (dc.type == DistrCable.CableType.adss) dist++;
                                if (dc.type == DistrCable.CableType.wrap) wrap++;
                            }
                        }
                    }
                    // Any ADSS distribution cable along the run rules out a messenger, even when
                    // drop cables also use it. Example: one wrap and one ADSS cable give dist = 1,
                    // so no messenger.
                    if (dist > 0) continue;
                    //если трасса вдоль абонентского или арамидного кабеля - формируем трос
                    if (abon + wrap <= 0) continue;
                    MessengerRun mr_new = new MessengerRun(cr);
                    MRl.Add(mr_new);
                }
            // New runs are added after the loop, because adding to NetList while enumerating it
            // would throw.
            NetList.AddRange(MRl);
            NetList.AddRange(Tl);
            ShowInfo("Сгенерировано пролетов троса ", MRl.Count);
            ShowInfo("Сгенерировано переходов через улицу ", Tl.Count);
            Redraw(Graph);
        }

        //проверка, не совпадает ли з=пролёт трассы с другими пролётами по маршруту
        public bool CableRunNotInLine(CableRun cr)
        {
            // Returns false when some run sharing a pole with cr, at a turn angle below 25, has
            // any OccupiedGraphPos flag set; with no such runs it returns true.
            bool s = false;
            var CRL = NetList.Where(x => x is CableRun
            && (CableRun)x != cr
            && (((CableRun)x).Pole1 == cr.Pole1
            || ((CableRun)x).Pole1 == cr.Pole2
            || ((CableRun)x).Pole2 == cr.Pole1
            || ((CableRun)x).Pole2 == cr.Pole2)).Select(x => (CableRun)x).ToList();
            foreach (CableRun crx in CRL)
                if (LineTurnAngle(cr, crx) < 25)
                    for (int k = 0; k < crx.OccupiedGraphPos.Length; k++) s = s || crx.OccupiedGraphPos[k];
            return (!s);
        }

        //проверяет, соединяет ли пролёт трассы соседние опоры пути
        public bool CrBelongToPath(CableRun cr, List<Pole> path)
        {
            // A path of zero or one pole has no spans.
            if (path.Count <= 1) return false;
            Pole p1 = cr.Pole1;
            Pole p2 = cr.Pole2;
            for (int k = 0; k < path.Count - 1; k++)
            {
                // Adjacent poles match in either order. Example: path [A, B, C] contains run C–B
                // but not run A–C.
                if ((path[k] == p1 && path[k + 1] == p2)
                || (path[k] == p2 && path[k + 1] == p1)) return true;
            }
            return false;
        }

        //добавление троса как суммы пролётов трасс
        public bool AddMessenger(Pole p1, Pole p2)
        {
            // Returns false when no path of runs is found; otherwise each run on the path gets a
            // messenger run unless it already has one.
            var sp = FindShortestPath(p1, p2);
            if (sp == null || sp.Count() <= 0) return false;
            foreach (CableRun cr in sp)
            {
                var mrl = NetList.Where(x => x is MessengerRun && ((MessengerRun)x).CableRun == cr).Select(x => (MessengerRun)x);
                if (mrl == null || mrl.Count() == 0)
                {
                    MessengerRun mr = new MessengerRun(cr);
                    NetList.Add(mr);
                }
            }
            Redraw(Graph);
            return true;
        }

        //добавление магистрального кабеля (сумма пролётов трасс)
        public FeederCable AddFeederCable(List<Pole> keyPoles)
        {
            // At least two key poles are needed to form a leg.
            if (keyPoles.Count() < 2) return null;
            List<Pole> path = new List<Pole>();
            for (int k = 0; k < keyPoles.Count() - 1; k++)
            {
                float d;
                // Each leg is the shortest pole path between consecutive key poles; the returned
                // distance is not used.
                var shortPath = FindShortestPolePath(keyPoles[k], keyPoles[k + 1], out d);
                // A leg sharing more than two distinct poles with the path so far is rejected.
                // Example: after A, B, C, a leg C, B, A, E shares three poles and returns null.
                if (path.Intersect(shortPath).Count() > 2) return null;
                // The first pole of every later leg is dropped so the joining pole is not listed
                // twice. Example: legs [A, B, C] and [C, D, E] join as [A, B, C, D, E].
                if (k > 0) shortPath.Remove(shortPath[0]);
                path.AddRange(shortPath);
            }
            if (path == null || path.Count() <= 0) return null;//генерируем путь
            //преобразуем его в множество пролётов трасс
            var crPath = PolePath2CrPath(path);
            List<FeederRun> FRl = new List<FeederRun>();
            foreach (CableRun cr in crPath)
            {
                FeederRun fr = new FeederRun(cr);
                FRl.Add(fr);
            }
            FeederCable FC = new FeederCable(FRl);
            // The new cable replaces the current selection and is marked selected before it is
            // added to NetList.
            SelectedElementsClear();
            SelectedIndex = 1;
            SelectedElements.Add(FC);
            FC.Selected = true;
            NetList.Add(FC);
            return FC;
        }

        //добавление распределительного кабеля (сумма пролётов трасс)
        public DistrCable AddDistrCable(List<Pole> keyPoles)
        {
            // Uses the same leg joining and overlap rule as AddFeederCable, but keeps both the
            // pole path and its runs on the cable.
            if (keyPoles.Count() < 2) return null;
            List<Pole> path = new List<Pole>();
            for (int k = 0; k < keyPoles.Count() - 1; k++)
            {
                float d;
                var shortPath = FindShortestPolePath(keyPoles[k], keyPoles[k + 1], out d);
                if (path.Intersect(shortPath).Count() > 2) return null;
                if (k > 0) shortPath.Remove(shortPath[0]);
                path.AddRange(shortPath);
            }
            if (path == null || path.Count() <= 0) return null;//генерируем путь
            DistrCable DC = new DistrCable(path, PolePath2CrPath(path));
            SelectedElementsClear();
            SelectedIndex = 1;
            SelectedElements.Add(DC);
            DC.Selected = true;
            NetList.Add(DC);
            return DC;
        }


    }
}
