using System.IO;
using System.Linq;
using System.Xml.Linq;
using GartaRex;
using Xunit;

namespace GartaRex.Tests
{
    public class NetworkTests
    {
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
            Assert.DoesNotContain("о1-о3", spans);              // 80 m: beyond CableRunMaxLength
            Assert.Single(spans, s => s.Contains("с6"));        // a "столб" takes one span, to its nearest pole
            Assert.Contains("с6-о5", spans);
        }

        [Fact]
        public void HomeRunsGoToNearestPoleOnASpan()
        {
            var p = H.Town().project;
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
            p.GenerateHomeRuns();
            var homes = H.Geo<Home>(p);
            var dn = p.ConnectHomesUW(homes.Take(4).ToList(), null, null, true);
            Assert.NotNull(dn);
            Assert.Equal(4, dn.DropCables.Count);
            Assert.True(homes.Take(4).All(h => h.Connected));
            Assert.True(p.ConnectHomeUW(homes[4], dn));
            Assert.False(p.ConnectHomeUW(homes[4], dn));            // already connected
            p.DisconnectHome(homes[0]);
            Assert.False(homes[0].Connected);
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
            p.processRegion1(System.Drawing.Graphics.FromImage(new System.Drawing.Bitmap(100, 100)));
            Assert.Contains("Построено кластеров", H.Messages(f));
            Assert.NotEmpty(H.Net<DropNode>(p));
            Assert.True(H.Geo<Home>(p).All(h => h.Connected));
            p.clearDropClusters();
            Assert.Empty(H.Net<DropNode>(p));
            Assert.Empty(H.Net<DropCable>(p));
        }

        [Fact]
        public void NamesAndDropCableReport()
        {
            var p = H.Town().project;
            p.ImportClustersFromKML(H.Kml());
            Stat.FileName = Path.GetTempFileName();
            p.DebugPrint();                                  // names the network first
            var dn = H.Net<DropNode>(p).Single();
            Assert.False(string.IsNullOrEmpty(dn.name));
            var lines = File.ReadAllLines(Stat.FileName);
            Assert.StartsWith("Кластер 1", lines[0]);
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
            Assert.Equal(-3, p.CheckHomes(name, 5));
            Assert.False(File.Exists(name + ".homes"));
            Assert.Equal(8, p.CheckHomes(name, 10));
            Assert.Equal(8, p.CheckHomes(name, 8));          // the same homes again: no growth
        }
    
        [Fact]
        public void SpanAcrossAHomeIsNotGenerated()
        {
            var p = PolesAndHomes().project;
            var h = p.AddHome(new System.Drawing.PointF(20, 0));    // on the line о1-о2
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
            p.NumberOfConnected = 300;
            Assert.Null(p.ConnectHomesUW(H.Geo<Home>(p), null, null, true));
            Assert.Contains("предел числа подключений", H.Messages(f));
            Assert.DoesNotContain(H.Geo<Home>(p), h => h.Connected);
        }
    }
}
