/*
 * Stand-in for an OpenStreetMap Overpass server, for the street import of GartaRex on a machine
 * with no way out. It listens on 127.0.0.1, takes the osm-script that the import POSTs, and
 * answers in OSM XML from one .osm file: the ways that carry the script's has-kv key and have a
 * node inside its bbox-query box (s, w, n, e), and all nodes of those ways (way-node recursion).
 *   mono Overpass.exe PORT FILE.osm
 * Then point the program at it: GARTAREX_OVERPASS=http://127.0.0.1:PORT/api/interpreter/
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace Overpass
{
    public static class Server
    {
        static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Overpass stand-in on http://127.0.0.1:{0}/api/interpreter/ serving {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string osmFile)
        {
            var data = XDocument.Load(osmFile);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    byte[] reply;
                    try
                    {
                        reply = System.Text.Encoding.UTF8.GetBytes(Answer(data, XDocument.Load(ctx.Request.InputStream)).ToString());
                    }
                    catch (Exception ex)
                    {
                        ctx.Response.StatusCode = 400;
                        reply = System.Text.Encoding.UTF8.GetBytes(ex.Message);
                    }
                    ctx.Response.ContentType = "application/osm3s+xml";
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static double Attr(XElement e, string name)
        {
            return double.Parse(e.Attribute(name).Value, CultureInfo.InvariantCulture);
        }

        public static XDocument Answer(XDocument data, XDocument script)
        {
            string key = script.Descendants("has-kv").First().Attribute("k").Value;
            var box = script.Descendants("bbox-query").First();
            double s = Attr(box, "s"), w = Attr(box, "w"), n = Attr(box, "n"), e = Attr(box, "e");
            var nodes = data.Descendants("node").ToDictionary(x => x.Attribute("id").Value);
            Func<XElement, bool> inBox = nd =>
            {
                XElement node;
                if (!nodes.TryGetValue(nd.Attribute("ref").Value, out node)) return false;
                double lat = Attr(node, "lat"), lon = Attr(node, "lon");
                return lat >= s && lat <= n && lon >= w && lon <= e;
            };
            var ways = data.Descendants("way")
                .Where(way => way.Elements("tag").Any(t => t.Attribute("k").Value == key) && way.Elements("nd").Any(inBox))
                .ToList();
            var wayNodes = ways.SelectMany(way => way.Elements("nd").Select(nd => nd.Attribute("ref").Value))
                .Distinct().Where(nodes.ContainsKey).Select(id => nodes[id]);
            return new XDocument(new XElement("osm", new XAttribute("version", "0.6"),
                new XAttribute("generator", "GartaRex Overpass stand-in"), wayNodes, ways));
        }
    }
}
