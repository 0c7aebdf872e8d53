/*
 * Shared by the tests: the window that makes each Project the way the program does, the project's
 * private element lists, the messages the project showed, and answers to Mono's file dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using GartaRex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GartaRex.Tests
{
    static class H
    {
        public static string Data(string name)
        {
            return Path.Combine(Path.GetDirectoryName(new Uri(typeof(H).Assembly.CodeBase).LocalPath), "data", name);
        }

        public static XDocument Kml()
        {
            return XDocument.Load(Data("town.kml"));
        }

        public static MainForm Window()
        {
            var f = new MainForm();
            f.CreateControl();
            return f;
        }

        public static List<T> Geo<T>(Project p) { return List<GeoElement>(p, "GeoList").OfType<T>().ToList(); }
        public static List<T> Net<T>(Project p) { return List<NetElement>(p, "NetList").OfType<T>().ToList(); }

        static List<E> List<E>(Project p, string field)
        {
            return (List<E>)typeof(Project).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p);
        }

        public static string Messages(MainForm f)
        {
            return string.Join("\n", f.messages.Items.Cast<string>());
        }

        /// <summary>
        /// The whole town.kml: poles, homes, routes, then zones, through the window's project.
        /// </summary>
        public static MainForm Town()
        {
            var f = Window();
            var kml = Kml();
            f.project.ImportPolesFromKML(kml);
            f.project.ImportHomesFromKML(kml);
            f.project.ImportTracesFromKML(kml);
            return f;
        }
    }
}
