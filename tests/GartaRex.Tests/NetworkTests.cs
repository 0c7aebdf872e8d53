/*
 * Tests of span generation, home runs, connecting and disconnecting homes, clustering, naming and
 * the drop cable report, the archive limit and the cap on connections. Projects come either from
 * town.kml through H or from poles, spans and homes placed by coordinate in Clustered. Home runs
 * are generated before homes are connected, and clustering runs through processRegion on a
 * throwaway Graphics.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GartaRex;
using Xunit;

namespace GartaRex.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Poles and homes with no routes, so every span comes from GenerateCableRuns itself.
        /// </summary>
        static MainForm PolesAndHomes()
        {
            var f = H.Window();
            f.project.ImportPolesFromKML(H.Kml());
            f.project.ImportHomesFromKML(H.Kml());
            return f;
        }

        [Fact]
        public void GenerateSpansJoinsPolesInRangeAndStolbToNearest()
        {
            var p = PolesAndHomes().project;
            p.GenerateCableRuns();
            var spans = H.Net<CableRun>(p).Select(x => x.Pole1.name + "-" + x.Pole2.name).ToList();
            Assert.Contains("о1-о2", spans);
            // The town's poles are 40 m apart, so о1 and о3 are 80 m apart.
            Assert.DoesNotContain("о1-о3", spans);              // 80 m: beyond CableRunMaxLength
            Assert.Single(spans, s => s.Contains("с6"));        // a "столб" takes one span, to its nearest pole
            Assert.Contains("с6-о5", spans);
        }

        [Fact]
        public void HomeRunsGoToNearestPoleOnASpan()
        {
            var p = H.Town().project;
            // Town has already imported the route spans, so each home run can end on a pole that
            // has a span.
            p.GenerateHomeRuns();
            var runs = H.Net<HomeRun>(p);
            Assert.Equal(8, runs.Count);
            Assert.Equal("о1", runs.Single(x => x.Home.name == "Лесная,1").Pole.name);
            Assert.DoesNotContain(runs, x => x.Pole.name == "с6");       // с6 is on no span
        }

        [Fact]
        public void ConnectAndDisconnectHomes()
        {
            var p = H.Town().project;
            // Home runs are generated first, then the first four homes are connected through a
            // single drop node.
            p.GenerateHomeRuns();
            var homes = H.Geo<Home>(p);
            var dn = p.ConnectHomesUW(homes.Take(4).ToList(), null, null, true);
            Assert.NotNull(dn);
            Assert.Equal(4, dn.DropCables.Count);
            Assert.True(homes.Take(4).All(h => h.Connected));
            Assert.True(p.ConnectHomeUW(homes[4], dn));
            // A second connect of the same home returns false and adds nothing.
            Assert.False(p.ConnectHomeUW(homes[4], dn));            // already connected
            p.DisconnectHome(homes[0]);
            Assert.False(homes[0].Connected);
            // Five connected, one disconnected: 4.
            Assert.Equal(4, p.NumberOfConnected);
            // ConnectHomesU scores by path length even after ConnectHomesUW filled the cache with
            // weights: the last three homes hang on о3, о5 and о5, so о5 is nearest.
            Assert.Equal("о5", p.ConnectHomesU(homes.Skip(5).ToList(), null, null, true).BasePole.name);
        }

        [Fact]
        public void ClusteringBuildsDropNodesAndClearUndoesIt()
        {
            var f = H.Town();
            var p = f.project;
            // No selection has been made yet, and every home ends up connected; the bitmap only
            // supplies a Graphics.
            p.processRegion(Graphics.FromImage(new Bitmap(100, 100)));
            Assert.Contains("Построено кластеров", H.Messages(f));
            Assert.NotEmpty(H.Net<DropNode>(p));
            Assert.True(H.Geo<Home>(p).All(h => h.Connected));
            p.clearDropClusters();
            Assert.Empty(H.Net<DropNode>(p));
            Assert.Empty(H.Net<DropCable>(p));

            p.SelectedElementsClear();                      // homes 1 and 2 hang on о1 alone
            p.SelectedElements.AddRange(H.Geo<Home>(p).Take(2));
            p.processRegion(Graphics.FromImage(new Bitmap(100, 100)));
            Assert.Equal("о1", H.Net<DropNode>(p).Single().BasePole.name);
        }

        /// <summary>
        /// Builds a project from poles placed by coordinate, spans given as pairs of pole indexes,
        /// and homes, then clears the selection and clusters.
        /// </summary>
        static Project Clustered(PointF[] poles, int[][] spans, PointF[] homes)
        {
            var p = H.Window().project;
            var pl = poles.Select(x => p.AddPole(x)).ToList();
            foreach (var s in spans) p.AddCableRun(pl[s[0]], pl[s[1]]);
            foreach (var h in homes) p.AddHome(h);
            p.SelectedElementsClear();
            p.processRegion(Graphics.FromImage(new Bitmap(100, 100)));
            return p;
        }

        [Fact]
        public void ClusteringOfAMeshBehindALongEmptyLine()
        {
            // The walk from the leaf drops its cluster 135 m out, so the pole before the fork is
            // assigned with no cluster; the fork, in a mesh, is left to the island stage.
            var p = Clustered(
                new[] { 0, 45, 90, 135, 180 }.Select(x => new PointF(x, 0)).Concat(new[] { new PointF(220, 20), new PointF(220, -20), new PointF(260, 0) }).ToArray(),
                new[] { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 }, new[] { 3, 4 }, new[] { 4, 5 }, new[] { 4, 6 }, new[] { 4, 7 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 7, 5 } },
                new[] { new PointF(0, 15), new PointF(175, -15), new PointF(225, 35), new PointF(225, -35), new PointF(275, 0) });
            Assert.True(H.Geo<Home>(p).All(h => h.Connected));
        }

        [Fact]
        public void ClusteringRelaxationMovesAHomeToTheNearerCentre()
        {
            // Six poles 40 m apart with 5, 5, 0, 5, 3 and 6 homes: the first cluster keeps a home
            // at x 160, the second cluster's centre, after a candidate with a gain under 3.
            int[] count = { 5, 5, 0, 5, 3, 6 };
            // Home j of pole i sits at x = i·40 − 9 + 6·(j/2), y ±12: pole 0's five homes are at x
            // −9, −9, −3, −3 and 3.
            var p = Clustered(
                Enumerable.Range(0, 6).Select(i => new PointF(i * 40, 0)).ToArray(),
                Enumerable.Range(0, 5).Select(i => new[] { i, i + 1 }).ToArray(),
                Enumerable.Range(0, 6).SelectMany(i => Enumerable.Range(0, count[i]).Select(j => new PointF(i * 40 - 9 + 6 * (j / 2), j % 2 == 0 ? 12 : -12))).ToArray());
            // 5 + 5 + 0 + 5 + 3 + 6 = 24 homes, split 15 and 9.
            Assert.Equal(new[] { 15, 9 }, H.Net<DropNode>(p).Select(d => d.NumberOfHomes));
        }

        [Fact]
        public void NamesAndDropCableReport()
        {
            var p = H.Town().project;
            p.ImportClustersFromKML(H.Kml());
            // Stat opens its writer on the first line it prints, so the file name must be set
            // before DebugPrint.
            Stat.FileName = Path.GetTempFileName();
            p.DebugPrint();                                  // names the network first
            var dn = H.Net<DropNode>(p).Single();
            Assert.False(string.IsNullOrEmpty(dn.name));
            var lines = File.ReadAllLines(Stat.FileName);
            Assert.StartsWith("Кластер 1", lines[0]);
            // One line for the drop node and one for each of the 8 drop cables.
            Assert.Equal(9, lines.Length);
            var cable = H.Net<DropCable>(p)[0];
            Assert.Contains(cable.name + "\t", lines.Skip(1).First(l => l.StartsWith(cable.name + "\t")));
            Assert.InRange(float.Parse(lines[1].Split('\t')[1], System.Globalization.CultureInfo.InvariantCulture), 10, 330);
        }

        [Fact]
        public void ArchiveOfConnectedHomesRefusesGrowthPastLimit()
        {
            var p = H.Town().project;
            p.ImportClustersFromKML(H.Kml());
            string name = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A limit of 5 under the 8 connected homes returns −3 and writes no .homes file.
            Assert.Equal(-3, p.CheckHomes(name, 5));
            Assert.False(File.Exists(name + ".homes"));
            Assert.Equal(8, p.CheckHomes(name, 10));
            Assert.Equal(8, p.CheckHomes(name, 8));          // the same homes again: no growth
        }
    
        [Fact]
        public void SpanAcrossAHomeIsNotGenerated()
        {
            var p = PolesAndHomes().project;
            var h = p.AddHome(new PointF(20, 0));    // on the line о1-о2
            p.GenerateCableRuns();
            var spans = H.Net<CableRun>(p).Select(x => x.Pole1.name + "-" + x.Pole2.name).ToList();
            Assert.DoesNotContain("о1-о2", spans);
            Assert.Contains("о2-о3", spans);
        }

        [Fact]
        public void LiteVersionConnectsNoHomePast300()
        {
            var f = H.Town();
            var p = f.project;
            p.GenerateHomeRuns();
            // The counter is set straight to 300, so the cap applies before any home is tried:
            // null, a message, and no home connected.
            p.NumberOfConnected = 300;
            Assert.Null(p.ConnectHomesUW(H.Geo<Home>(p), null, null, true));
            Assert.Contains("предел числа подключений", H.Messages(f));
            Assert.DoesNotContain(H.Geo<Home>(p), h => h.Connected);
        }
    }
}
