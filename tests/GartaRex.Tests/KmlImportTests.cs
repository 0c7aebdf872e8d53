/*
 * Tests of the KML imports, which drive Project through a fresh window from H and read its private
 * pole, home and span lists by reflection. Poles, homes and routes are imported in that order
 * before zones, since the zone import works on poles and homes already in the project. Each fact
 * starts from its own window, so no project state carries from one fact to the next.
 */
using System.Linq;
using System.Xml.Linq;
using GartaRex;
using Xunit;

namespace GartaRex.Tests
{
    public class KmlImportTests
    {
        [Fact]
        public void PolesHomesAndRoutesFromKml()
        {
            // H.Town imports poles, homes and routes from town.kml but no zones, so nothing is
            // connected yet.
            var f = H.Town();
            var p = f.project;
            var poles = H.Geo<Pole>(p);
            // Sequence equality also checks order, so the poles are expected in the list in the
            // order the file gives them.
            Assert.Equal(new[] { "о1", "о2", "о3", "о4", "о5", "с6" }, poles.Select(x => x.name));
            Assert.Equal("столб", poles.Single(x => x.name == "с6").type);
            Assert.Equal("опора", poles[0].type);
            // The expected gap is 40 m with half a metre either side, so a mismatch between the
            // two projections shows up as a wrong distance.
            Assert.InRange(poles[0].Coords.Distance(poles[1].Coords), 39.5, 40.5);   // geoInit and GeoProj agree
            Assert.Equal(8, H.Geo<Home>(p).Count);
            Assert.Equal("Лесная,1", H.Geo<Home>(p)[0].name);
            Assert.Equal(4, H.Net<CableRun>(p).Count);                             // о1-о2-о3-о4-о5 along the route
            // Only the first five poles, о1 to о5, lie on the route; с6 is left out.
            Assert.True(poles.Take(5).All(x => x.OnTrace));
        }

        [Fact]
        public void ZonesGiveDropNodeOnMarkedPoleWithCablesAndCluster()
        {
            var f = H.Town();
            var p = f.project;
            // The zones come from the same file, imported after poles and homes.
            p.ImportClustersFromKML(H.Kml());
            var dn = H.Net<DropNode>(p).Single();
            Assert.Equal("о3", dn.BasePole.name);                   // the pole whose description holds [М1]
            Assert.StartsWith("Кластер 1", dn.descr);
            Assert.Equal(8, H.Net<DropCable>(p).Count);
            Assert.Equal("Кластер 1", H.Net<DropCluster>(p).Single().name);
            Assert.True(H.Geo<Home>(p).All(h => h.Connected));
            // All eight homes connected through the one zone gives a count of 8.
            Assert.Equal(8, p.NumberOfConnected);
        }

        [Fact]
        public void ZoneWithAMultiDropHomeKeepsItsOutline()
        {
            var p = H.Town().project;
            var home = H.Geo<Home>(p)[0];
            // Home 0 is given several subscribers and drops before the zones are imported, and the
            // zone must still end up with its own 5-point outline.
            home.NumberOfSubscribers = 20;
            home.NumberOfDrops = 2;
            p.ImportClustersFromKML(H.Kml());
            p.Update();                                         // as after every import
            var zone = H.Net<DropCluster>(p).Single();
            Assert.Same(zone, H.Net<DropNode>(p).Single().dropCluster);
            Assert.Equal(5, zone.WrappingPolygon.Length);        // the zone's own outline
        }

        [Fact]
        public void PlacemarksWithoutCoordinatesAreSkipped()
        {
            var p = H.Window().project;
            var kml = H.Kml();
            XNamespace ns = "http://www.opengis.net/kml/2.2";
            // Every folder gets a placemark with a name but no coordinates, in the KML 2.2
            // namespace like the real ones; unchanged counts show that each import skips it
            // instead of failing.
            foreach (var folder in kml.Descendants(ns + "Folder"))
                folder.Add(new XElement(ns + "Placemark", new XElement(ns + "name", "без координат")));
            p.ImportPolesFromKML(kml);
            p.ImportHomesFromKML(kml);
            p.ImportTracesFromKML(kml);
            Assert.Equal(6, H.Geo<Pole>(p).Count);
            Assert.Equal(8, H.Geo<Home>(p).Count);
            Assert.Equal(4, H.Net<CableRun>(p).Count);
            p.ImportClustersFromKML(kml);
            Assert.Single(H.Net<DropCluster>(p));
        }

        [Fact]
        public void ZonesAreJoinedByInterClusterSpans()
        {
            var f = H.Window();
            var p = f.project;
            // zones2.kml has no routes imported here, so every span asserted below comes from the
            // zone import.
            var kml = XDocument.Load(H.Data("zones2.kml"));
            p.ImportPolesFromKML(kml);
            p.ImportHomesFromKML(kml);
            p.ImportClustersFromKML(kml);
            Assert.Equal(2, H.Net<DropCluster>(p).Count);
            var spans = H.Net<CableRun>(p).Select(x => x.Pole1.name + "-" + x.Pole2.name).ToList();
            Assert.Contains("о2-о3", spans);        // between the two zones
            Assert.Contains("о5-о7", spans);        // from a zone to a pole in none
        }

        [Fact]
        public void ImportRefusesSpreadOver10KmAndMergesDuplicatePoles()
        {
            var f = H.Window();
            var p = f.project;
            XNamespace ns = "http://www.opengis.net/kml/2.2";
            // Builds a one-folder KML with two poles; KML coordinates are "longitude,latitude".
            System.Func<string, string, XDocument> poles = (a, b) => new XDocument(new XElement(ns + "kml", new XElement(ns + "Folder",
                new XElement(ns + "name", "опоры"),
                new XElement(ns + "Placemark", new XElement(ns + "name", "о1"), new XElement(ns + "coordinates", a)),
                new XElement(ns + "Placemark", new XElement(ns + "name", "о2"), new XElement(ns + "coordinates", b)))));
            // 55.75 to 55.86 is 0.11 degrees of latitude, about 111 km a degree, so about 12.2 km:
            // the import refuses it, returns null, shows a message and adds no pole.
            Assert.Null(p.ImportPolesFromKML(poles("37.6,55.75", "37.6,55.86")));   // 12 km apart
            Assert.Contains("Большой разброс", H.Messages(f));
            Assert.Empty(H.Geo<Pole>(p));

            // 0.00001 degrees of longitude at latitude 55.75 is about 111 km × cos 55.75° ×
            // 0.00001 ≈ 0.63 m, close enough for the two poles to become one.
            p.ImportPolesFromKML(poles("37.6,55.75", "37.60001,55.75"));         // 0.6 m apart: one pole
            Assert.Equal("о1-о2", H.Geo<Pole>(p).Single().name);
            // One merged pole plus town.kml's six, less the о1 that merges with it, leaves 6.
            p.ImportPolesFromKML(H.Kml());                                        // о1 of town.kml lies on it
            Assert.Equal(6, H.Geo<Pole>(p).Count);
        }
    }
}
