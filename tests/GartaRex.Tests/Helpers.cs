/*
 * Shared by the tests: the window that makes each Project the way the program does, the project's
 * private element lists, the messages the project showed, and answers to Mono's file dialogs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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

        public static void Menu(MainForm f, string top, string item)
        {
            var m = (ToolStripMenuItem)f.menu.Items.Cast<ToolStripItem>().Single(x => x.Text == top);
            m.DropDownItems.Cast<ToolStripItem>().Single(x => x.Text == item).PerformClick();
        }

        /// <summary>
        /// Menu item that opens file dialogs: each dialog, in turn, gets one of the files.
        /// </summary>
        public static void Menu(MainForm f, string top, string item, params string[] files)
        {
            var queue = new Queue<string>(files);
            Form last = null;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.AcceptButton != null && x != last);
                if (dlg == null || queue.Count == 0) return;
                last = dlg;
                Controls(dlg).OfType<ComboBox>().First(x => x.DropDownStyle == ComboBoxStyle.DropDown).Text = queue.Dequeue();
                ((Button)dlg.AcceptButton).PerformClick();
            };
            timer.Start();
            Menu(f, top, item);
            timer.Stop();
            Assert.Empty(queue);
        }

        static IEnumerable<Control> Controls(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));
        }

        /// <summary>
        /// A click (or a drag from another point) on the map where the world point is drawn.
        /// </summary>
        public static void Click(MainForm f, PointF world, MouseButtons button = MouseButtons.Left, PointF? from = null)
        {
            f.dragStart = Pixel(f, from ?? world);
            f.MapMouseUp(Pixel(f, world), button, Keys.None);
        }

        static Point Pixel(MainForm f, PointF world)
        {
            var pts = new[] { world };
            f.graphics.Transform.TransformPoints(pts);
            return Point.Round(pts[0]);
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
