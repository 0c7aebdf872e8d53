/*
 * The main window: menus that reach every job of the Project, a map that the Project draws on
 * (a Bitmap whose Graphics maps the view window Xwin1..Xwin2, Ywin1..Ywin2 in metres onto the
 * picture, Y up) and a message list fed by ShowInfo and logPrint. A click on the map picks an
 * element (Ctrl keeps the selection), a drag selects homes, and the tools of the "Правка" menu
 * add and delete elements where the user clicks. The program has no licence: every project runs
 * as the lite version.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace GartaRex
{
    public class MainForm : Form
    {
        const int LiteLimit = 300;      // подключений в версии лайт
        internal static string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GartaRex.xml");
        static readonly string[,] Layers = {
            { "ViewHomes", "Дома" }, { "ViewPoles", "Опоры" }, { "ViewStreets", "Улицы" },
            { "ViewHomeRuns", "Пролеты к домам" }, { "ViewCableRuns", "Пролеты" }, { "ViewMessenger", "Трос" },
            { "ViewDropCables", "Дроп-кабели" }, { "ViewDistrCables", "Распределительные кабели" },
            { "ViewDropNodes", "Дроп-муфты" }, { "ViewDistrNodes", "Распределительные муфты" },
            { "ViewClusters", "Кластеры" }, { "ViewFeederCable", "Фидерный кабель" } };

        internal Project project;
        internal string projectFile;
        internal string tool = "";      // текст пункта включенного инструмента
        internal readonly List<Pole> keyPoles = new List<Pole>();
        internal readonly PictureBox map = new PictureBox();
        internal readonly ListBox messages = new ListBox();
        internal readonly MenuStrip menu = new MenuStrip();
        Bitmap bitmap;
        internal Graphics graphics;
        internal Point dragStart;

        public MainForm()
        {
            Text = "GartaRex";
            Size = new Size(1000, 750);
            KeyPreview = true;
            messages.Dock = DockStyle.Bottom;
            messages.Height = 120;
            map.Dock = DockStyle.Fill;
            map.MouseDown += (s, e) => dragStart = e.Location;
            map.MouseUp += (s, e) => MapMouseUp(e.Location, e.Button, ModifierKeys);
            Controls.Add(map);
            Controls.Add(messages);
            Controls.Add(menu);
            MainMenuStrip = menu;

            AddMenu("Файл",
                Item("Новый проект", () => NewProject()),
                Item("Открыть...", OpenProject),
                Item("Сохранить...", SaveProject),
                Item("Статистика", ShowStats),
                Item("Параметры...", EditSettings),
                Item("Выход", Close));
            AddMenu("Импорт",
                Import("Дома из файла OSM...", () => project.importHomesFromOsm()),
                Import("Улицы с сервера OpenStreetMap", () => project.importStreetsFromOSM()),
                Import("Опоры из KML...", () => project.ImportPolesFromKML()),
                Import("Дома из KML...", () => project.ImportHomesFromKML()),
                Import("Трассы из KML...", () => project.ImportTracesFromKML()),
                Import("Зоны охвата из KML...", () => project.ImportClustersFromKML()),
                Import("Опоры из текста...", () => project.ImportPolesFromTXT()),
                Import("Дома из текста...", () => project.ImportHomesFromTXT()),
                Import("Трассы из текста...", () => project.ImportTracesFromTXT()),
                Import("Опоры и контуры домов (x y, м)...", () => project.ImportFromTXT()));
            AddMenu("Сеть",
                Item("Сгенерировать пролеты", () => project.GenerateCableRuns()),
                Item("Исправить пролеты столбов", () => project.ReviseStolbCableTraces()),
                Item("Сгенерировать пролеты к домам", () => project.GenerateHomeRuns()),
                Item("Подключить выбранные дома к новой муфте", () => project.ConnectHomesUW(null, null, null, true)),
                Item("Подключить выбранные дома к выбранной муфте", () => project.ConnectHomesUW()),
                Item("Подключить выбранный дом", ConnectSelectedHome),
                Item("Отключить выбранный дом", () => Selected<Home>(h => project.DisconnectHome(h))),
                Item("Кластеризация", Clustering),
                Item("Удалить дроп-кластеры", () => project.clearDropClusters()),
                Item("Сгенерировать трос", () => project.Generate_MessengerRuns()),
                Item("Удалить трос", () => project.Clear_Messenger()),
                Item("Удалить фидерные кабели", () => project.Clear_FeederCables()),
                Item("Удалить распределительные кабели", () => project.ClearDistrCables()),
                Item("Присвоить имена", () => project.setNames()),
                Item("Отчет по дроп-кабелям", DropCableReport),
                Item("Архив подключенных домов", CheckHomes));
            AddMenu("Правка",
                Item("Выбор", () => { tool = ""; keyPoles.Clear(); }),
                Tool("Добавить опору"), Tool("Добавить дом"), Tool("Добавить пролет"), Tool("Удалить пролет"),
                Tool("Добавить трос"), Tool("Фидерный кабель"), Tool("Распределительный кабель"),
                Item("Завершить кабель", FinishCable),
                Tool("Перенести дроп-муфту"),
                Item("Дроп-муфта на выбранную опору", () => Selected<Pole>(p => project.AddDropNode(p))),
                Item("Распределительная муфта на выбранную опору", () => Selected<Pole>(p => project.AddDistrNode(p))),
                Item("Разветвительная муфта на выбранную опору", () => Selected<Pole>(p => project.AddJunctionNode(p))),
                Item("Удалить выбранное", () => project.RemoveElement()));
            var view = AddMenu("Вид");
            for (int i = 0; i < Layers.GetLength(0); i++)
            {
                var field = typeof(Project).GetField(Layers[i, 0]);
                var item = new ToolStripMenuItem(Layers[i, 1]);
                item.Click += (s, e) => { field.SetValue(project, !(bool)field.GetValue(project)); RefreshMap(); };
                view.DropDownOpening += (s, e) => item.Checked = (bool)field.GetValue(project);
                view.DropDownItems.Add(item);
            }

            LoadSettings();
            NewProject();
            map.Resize += (s, e) => { NewBitmap(); RefreshMap(); };
        }

        ToolStripMenuItem AddMenu(string text, params ToolStripItem[] items)
        {
            var m = new ToolStripMenuItem(text);
            m.DropDownItems.AddRange(items);
            menu.Items.Add(m);
            return m;
        }

        // Every command ends with the map redrawn; an exception from the model becomes a warning.
        ToolStripMenuItem Item(string text, Action act)
        {
            return new ToolStripMenuItem(text, null, (s, e) => Run(act));
        }

        // An import brings new elements: Update refreshes what is derived from them and shows
        // homes and poles.
        ToolStripMenuItem Import(string text, Action act)
        {
            return Item(text, () => { act(); project.Update(); });
        }

        ToolStripMenuItem Tool(string text)
        {
            return Item(text, () => { tool = text; keyPoles.Clear(); Message("Инструмент: ", text); });
        }

        void Run(Action act)
        {
            try { act(); }
            catch (Exception ex) { Message("?Ошибка: ", ex.Message); }
            RefreshMap();
        }

        internal void Message(string name, object value = null)
        {
            string text = name + value;
            messages.Items.Add(text.StartsWith("?") ? "Внимание: " + text.Substring(1) : text);
            messages.TopIndex = messages.Items.Count - 1;
        }

        void NewBitmap()
        {
            bitmap = new Bitmap(Math.Max(map.ClientSize.Width, 1), Math.Max(map.ClientSize.Height, 1));
            graphics = Graphics.FromImage(bitmap);
            map.Image = bitmap;
        }

        // Fits the view window into the picture, keeping the scale equal on both axes.
        void SetTransform()
        {
            float w = Math.Max(project.Xwin2 - project.Xwin1, 1), h = Math.Max(project.Ywin2 - project.Ywin1, 1);
            float scale = 0.95f * Math.Min(bitmap.Width / w, bitmap.Height / h);
            float dx = (bitmap.Width - w * scale) / 2, dy = (bitmap.Height - h * scale) / 2;
            graphics.Transform = new Matrix(scale, 0, 0, -scale,
                dx - project.Xwin1 * scale, bitmap.Height - dy + project.Ywin1 * scale);
        }

        internal void RefreshMap()
        {
            if (graphics == null) NewBitmap();
            SetTransform();
            project.Redraw(graphics);
            map.Invalidate();
        }

        internal PointF ToWorld(Point px)
        {
            var m = graphics.Transform;
            m.Invert();
            var pts = new[] { new PointF(px.X, px.Y) };
            m.TransformPoints(pts);
            return pts[0];
        }

        void Selected<T>(Action<T> act) where T : Element
        {
            var el = project.SelectedElements.OfType<T>().FirstOrDefault();
            if (el == null) Message("?Не выбран нужный элемент");
            else act(el);
        }

        void Use(Project p, string file)
        {
            project = p;
            projectFile = file;
            project.DemoVersion = true;     // нет лицензии: версия лайт
            Text = "GartaRex - " + project.ProjectName;
        }

        void NewProject()
        {
            if (graphics == null) NewBitmap();
            Use(new Project(Message, Message, Program.GeoInit, graphics), null);
        }

        void OpenProject()
        {
            using (var ofd = new OpenFileDialog { Filter = "Проекты GartaRex (.grx)|*.grx" })
            {
                if (ofd.ShowDialog() != DialogResult.OK) return;
                Project p;
                using (var stream = File.OpenRead(ofd.FileName))
                    p = (Project)new BinaryFormatter().Deserialize(stream);
                p.Init(Message, Message, Program.GeoInit, graphics);
                p.HomesRedefine();
                Use(p, ofd.FileName);
            }
        }

        void SaveProject()
        {
            using (var sfd = new SaveFileDialog { Filter = "Проекты GartaRex (.grx)|*.grx", FileName = projectFile })
            {
                if (sfd.ShowDialog() != DialogResult.OK) return;
                project.ProjectName = Path.GetFileNameWithoutExtension(sfd.FileName);
                using (var stream = File.Create(sfd.FileName))
                    new BinaryFormatter().Serialize(stream, project);
                Use(project, sfd.FileName);
                Message("Проект сохранен: ", sfd.FileName);
            }
        }

        void ShowStats()
        {
            string[] names; string name; int homes, subs, poles; float x1, x2, y1, y2;
            project.GetStats(out names, out name, out homes, out subs, out poles, out x1, out x2, out y1, out y2);
            object[] values = { name, homes, subs, poles };
            for (int i = 0; i < names.Length; i++) Message(names[i] + ": ", values[i]);
            Message("Область, м: ", string.Format("{0:0}x{1:0}", x2 - x1, y2 - y1));
            Message("Подключено домов: ", project.NumberOfConnected);
            Message("Дроп-кластеров: ", project.NumberOfDropClusters);
            Message("Распределительных кабелей: ", project.NumberOfDistrCables);
            Message("Фидерных кабелей: ", project.NumberOfFeeders);
            Message("Пролетов троса: ", project.NumberOfMessengers);
        }

        void LoadSettings()
        {
            if (!File.Exists(SettingsFile)) return;
            using (var stream = File.OpenRead(SettingsFile))
                new XmlSerializer(typeof(Params)).Deserialize(stream);  // значения ложатся в статические поля Params
        }

        void EditSettings()
        {
            var prm = new Params();
            using (var dlg = new Form { Text = "Параметры", Size = new Size(450, 350) })
            {
                dlg.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = prm });
                dlg.ShowDialog(this);
            }
            using (var stream = File.Create(SettingsFile))
                new XmlSerializer(typeof(Params)).Serialize(stream, prm);
        }

        void ConnectSelectedHome()
        {
            var dn = project.SelectedElements.OfType<DropNode>().FirstOrDefault();
            Selected<Home>(h => project.ConnectHomeUW(h, dn));
        }

        void Clustering()
        {
            project.processRegion(graphics);
            project.regionRedraw(graphics);
        }

        void DropCableReport()
        {
            project.DebugPrint();
            Message("Отчет по дроп-кабелям: ", Path.GetFullPath(Stat.FileName));
        }

        void CheckHomes()
        {
            if (projectFile == null) { Message("?Сначала сохраните проект"); return; }
            int n = project.CheckHomes(Path.ChangeExtension(projectFile, null), LiteLimit);
            if (n < 0) Message("?Превышен предел числа домов в архиве на ", -n);
            else Message("Домов в архиве: ", n);
        }

        void FinishCable()
        {
            if (tool == "Фидерный кабель") project.AddFeederCable(keyPoles.ToList());
            if (tool == "Распределительный кабель") project.AddDistrCable(keyPoles.ToList());
            keyPoles.Clear();
        }

        internal void MapMouseUp(Point px, MouseButtons button, Keys modifiers)
        {
            PointF pt = ToWorld(px);
            if (button == MouseButtons.Right) { Run(FinishCable); return; }
            if (tool == "" && (Math.Abs(px.X - dragStart.X) > 3 || Math.Abs(px.Y - dragStart.Y) > 3))
            {
                PointF a = ToWorld(dragStart);
                Run(() => project.SelectHomes(RectangleF.FromLTRB(Math.Min(a.X, pt.X), Math.Min(a.Y, pt.Y), Math.Max(a.X, pt.X), Math.Max(a.Y, pt.Y))));
                return;
            }
            Color col = bitmap.GetPixel(Math.Min(Math.Max(px.X, 0), bitmap.Width - 1), Math.Min(Math.Max(px.Y, 0), bitmap.Height - 1));
            Element el = project.GetElement(pt, col);
            Run(() => MapClick(pt, el, modifiers));
        }

        void MapClick(PointF pt, Element el, Keys modifiers)
        {
            switch (tool)
            {
                case "Добавить опору": project.AddPole(pt); return;
                case "Добавить дом": project.AddHome(pt); return;
                case "Удалить пролет": project.DeletePointedCableRun(pt); return;
                case "Перенести дроп-муфту":
                    if (el is Pole) Selected<DropNode>(dn => project.RebuildDropNode(dn, (Pole)el));
                    tool = "";
                    return;
            }
            if (tool != "" && el is Pole)
            {
                keyPoles.Add((Pole)el);
                if (keyPoles.Count == 2 && tool == "Добавить пролет") project.AddCableRun(keyPoles[0], keyPoles[1]);
                else if (keyPoles.Count == 2 && tool == "Добавить трос") project.AddMessenger(keyPoles[0], keyPoles[1]);
                else return;
                keyPoles.Clear();
                return;
            }
            if ((modifiers & Keys.Control) == 0) project.SelectedElementsClear();
            if (el == null) return;
            el.Selected = true;
            project.SelectedElements.Add(el);
            project.SelectedIndex = project.SelectedElements.Count;
            Message("Выбран элемент: ", el.GetType().Name + " " + el.name);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Delete) Run(() => project.RemoveElement());
        }
    }
}
