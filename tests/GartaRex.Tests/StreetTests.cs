/*
 * Checks that street import reads from a local Overpass server started on a free loopback port and
 * fed a local OSM file, after poles and homes are loaded from KML.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GartaRex;
using Xunit;

namespace GartaRex.Tests
{
    public class StreetTests
    {
        [Fact]
        public void StreetsFromTheOverpassStandIn()
        {
            // Port 0 makes the OS pick a free port; stopping the listener right away frees that
            // port for the server.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = Overpass.Server.Start(port, H.Data("town.osm"));
            // Points the street import at the local server; the finally block clears it so later
            // tests do not inherit it.
            Environment.SetEnvironmentVariable("GARTAREX_OVERPASS", "http://127.0.0.1:" + port + "/api/interpreter/");
            try
            {
                var f = H.Window();
                H.Menu(f, "Импорт", "Опоры из KML...", H.Data("town.kml"));
                H.Menu(f, "Импорт", "Дома из KML...", H.Data("town.kml"));
                H.Menu(f, "Импорт", "Улицы с сервера OpenStreetMap");
                var streets = H.Geo<Street>(f.project);
                // StreetName is a non-public instance field, so it is read through reflection.
                var name = typeof(Street).GetField("StreetName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Assert.Equal(new[] { "Лесная", "Садовая" }, streets.Select(s => (string)name.GetValue(s)).OrderBy(s => s));
                Assert.True(streets.Single(s => (string)name.GetValue(s) == "Лесная").StreetWayPoints.All(p => Math.Abs(p.Y) < 1));
            }
            finally
            {
                Environment.SetEnvironmentVariable("GARTAREX_OVERPASS", null);
                server.Close();
            }
        }
    }
}
