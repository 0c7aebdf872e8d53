/*
 * Runs the main window through its menus and mouse clicks, then checks the counts of poles, homes,
 * runs and network elements in the resulting project. Each test starts from its own H.Window()
 * result, most of them from TownByMenu. The settings test and NetworkMenus change static state
 * (MainForm.SettingsFile, Params.MaxCluster, Stat.FileName), and the settings test puts the shared
 * values back before it ends.
 */
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using GartaRex;
using Xunit;

namespace GartaRex.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Imports poles, homes and routes from the same town.kml; the tests rely on the resulting
        /// 6 poles, 8 homes and 4 cable runs.
        /// </summary>
        static MainForm TownByMenu()
        {
            var f = H.Window();
            H.Menu(f, "Импорт", "Опоры из KML...", H.Data("town.kml"));
            H.Menu(f, "Импорт", "Дома из KML...", H.Data("town.kml"));
            H.Menu(f, "Импорт", "Трассы из KML...", H.Data("town.kml"));
            return f;
        }

        [Fact]
        public void KmlImportsThroughMenus()
        {
            var f = TownByMenu();
            // Coverage zones from the same file produce exactly one DropCluster.
            H.Menu(f, "Импорт", "Зоны охвата из KML...", H.Data("town.kml"));
            Assert.Equal(6, H.Geo<Pole>(f.project).Count);
            Assert.Single(H.Net<DropCluster>(f.project));
            Assert.True(f.project.DemoVersion);
        }
    
        [Fact]
        public void NewSaveAndOpenProject()
        {
            var f = TownByMenu();
            // A random temp name with the .grx extension; ProjectName is later expected to equal
            // this name without its extension.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".grx");
            H.Menu(f, "Файл", "Сохранить...", file);
            Assert.True(File.Exists(file));
            // The new project has no poles, so the 6 counted after opening must come from the
            // saved file.
            H.Menu(f, "Файл", "Новый проект");
            Assert.Empty(H.Geo<Pole>(f.project));
            H.Menu(f, "Файл", "Открыть...", file);
            Assert.Equal(6, H.Geo<Pole>(f.project).Count);
            Assert.Equal(4, H.Net<CableRun>(f.project).Count);
            Assert.Equal(Path.GetFileNameWithoutExtension(file), f.project.ProjectName);
            Assert.True(f.project.DemoVersion);
            H.Menu(f, "Сеть", "Сгенерировать пролеты к домам");      // the opened project works on
            // Eight home runs, matching the 8 homes in town.kml.
            Assert.Equal(8, H.Net<HomeRun>(f.project).Count);
        }

        [Fact]
        public void SettingsAreEditedSavedAndLoadedAtStart()
        {
            // GetTempFileName creates the file; deleting it keeps a unique path with no file
            // behind it, so the window starts without saved settings and any file found later was
            // written by the dialog.
            MainForm.SettingsFile = Path.GetTempFileName();
            File.Delete(MainForm.SettingsFile);
            var f = H.Window();
            // The dialog is modal, so the menu call blocks; a WinForms timer ticks on the UI
            // thread inside that modal loop and can edit the dialog.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Параметры");
                // Ticks that come before the dialog opens do nothing.
                if (dlg == null) return;
                ((Params)((PropertyGrid)dlg.Controls[0]).SelectedObject).maxCluster = 12;
                // Closing the dialog ends the modal loop, so the menu call below returns.
                dlg.Close();
            };
            timer.Start();
            H.Menu(f, "Файл", "Параметры...");
            // Stopped so that no later tick acts on another form titled the same way.
            timer.Stop();
            // The edited value is stored under the element Размер_кластера.
            Assert.Contains("<Размер_кластера>12</Размер_кластера>", File.ReadAllText(MainForm.SettingsFile));
            // Resetting the static to 16 means the 12 seen after the next window opens can only
            // come from the settings file.
            Params.MaxCluster = 16;
            H.Window();
            Assert.Equal(12, Params.MaxCluster);
            // Restores the default so other tests do not see 12.
            Params.MaxCluster = 16;
            File.Delete(MainForm.SettingsFile);                 // later windows start with the defaults
        }

        [Fact]
        public void StatisticsAreShown()
        {
            var f = TownByMenu();
            H.Menu(f, "Файл", "Статистика");
            var text = H.Messages(f);
            Assert.Contains("Домов: 8", text);
            Assert.Contains("Опор: 6", text);
            // An unsaved project reports the name Новый проект.
            Assert.Contains("Проект: Новый проект", text);
        }

        [Fact]
        public void TextImportsThroughMenus()
        {
            var f = H.Window();
            H.Menu(f, "Импорт", "Опоры из текста...", H.Data("poles.txt"));
            H.Menu(f, "Импорт", "Дома из текста...", H.Data("homes.txt"));
            H.Menu(f, "Импорт", "Трассы из текста...", H.Data("routes.txt"));
            // The text files give 5 poles, one fewer than town.kml.
            Assert.Equal(5, H.Geo<Pole>(f.project).Count);
            Assert.Equal(8, H.Geo<Home>(f.project).Count);
            Assert.Equal(4, H.Net<CableRun>(f.project).Count);
            H.Menu(f, "Файл", "Статистика");
            Assert.Contains("Домов: 8", H.Messages(f));

            var g = H.Window();
            // The planar import takes two files, poles and home outlines, in x y metres.
            H.Menu(g, "Импорт", "Опоры и контуры домов (x y, м)...", H.Data("planar_poles.txt"), H.Data("planar_homes.txt"));
            Assert.Equal(5, H.Geo<Pole>(g.project).Count);
            Assert.Equal(8, H.Geo<Home>(g.project).Count);
            H.Menu(g, "Сеть", "Сгенерировать пролеты");
            // Runs are generated here rather than imported, and there are 4 of them.
            Assert.Equal(4, H.Net<CableRun>(g.project).Count);
        }

        [Fact]
        public void BuildingsFromOsmFile()
        {
            var f = H.Window();
            H.Menu(f, "Импорт", "Дома из файла OSM...", H.Data("town.osm"));
            // Homes are named street,number and keep the file order 1 to 8.
            Assert.Equal(Enumerable.Range(1, 8).Select(i => "Лесная," + i), H.Geo<Home>(f.project).Select(h => h.name));

            // part.osm starts 20 m west and 30 m south of the poles and ends short of о5 and с6.
            var g = H.Window();
            // Poles are loaded by calling the project directly rather than through the menu.
            g.project.ImportPolesFromKML(H.Kml());
            H.Menu(g, "Импорт", "Дома из файла OSM...", H.Data("part.osm"));
            // A precision of 0 compares the values after rounding to whole numbers.
            Assert.Equal(180, g.project.Xwin2, 0);
            Assert.Equal(70, g.project.Ywin2, 0);
            XNamespace ns = "http://www.opengis.net/kml/2.2";       // a home 25 m west of the file
            g.project.ImportHomesFromKML(new XDocument(new XElement(ns + "kml", new XElement(ns + "Folder", new XElement(ns + "name", "дома"),
                new XElement(ns + "Placemark", new XElement(ns + "coordinates", "37.5992817,55.75"))))));
            H.Menu(g, "Импорт", "Дома из файла OSM...", H.Data("part.osm"));
            // The file starts 20 m west, but the added home is 25 m west, so the western bound
            // moves to -25.
            Assert.Equal(-25, g.project.Xwin1, 0);
        }

        [Fact]
        public void ClickPicksAndDragSelects()
        {
            var f = TownByMenu();
            var p = f.project;
            var o3 = H.Geo<Pole>(p).Single(x => x.name == "о3");
            // A click 1 unit east of о3 still picks that pole.
            H.Click(f, new PointF(o3.Coords.X + 1, o3.Coords.Y));
            Assert.Same(o3, p.SelectedElements.Single());
            Assert.True(o3.Selected);
            Assert.Equal(1, p.SelectedIndex);
            H.Click(f, new PointF(70, 20), MouseButtons.Left, new PointF(-5, 5));     // homes 1 and 3
            Assert.Equal(new[] { "Лесная,1", "Лесная,3" }, p.SelectedElements.Select(x => x.name));
            // The new drag selection replaces the earlier pick of о3.
            Assert.False(o3.Selected);
        }

        [Fact]
        public void AddAndDeleteByMouse()
        {
            var f = TownByMenu();
            var p = f.project;
            H.Menu(f, "Правка", "Добавить опору");
            // Two clicks add two poles, so the count goes from 6 to 8.
            H.Click(f, new PointF(40, 40));
            H.Click(f, new PointF(80, 40));
            Assert.Equal(8, H.Geo<Pole>(p).Count);
            H.Menu(f, "Правка", "Добавить пролет");
            // Clicking the two new poles joins them with a run, so there are 5 runs instead of 4.
            H.Click(f, new PointF(40, 40));
            H.Click(f, new PointF(80, 40));
            Assert.Equal(5, H.Net<CableRun>(p).Count);
            H.Menu(f, "Правка", "Удалить пролет");
            // (60, 40) is the midpoint of the run just added, so that run is the one removed.
            H.Click(f, new PointF(60, 40));
            Assert.Equal(4, H.Net<CableRun>(p).Count);
            H.Menu(f, "Правка", "Добавить дом");
            H.Click(f, new PointF(20, 30));
            Assert.Equal(9, H.Geo<Home>(p).Count);
            H.Menu(f, "Правка", "Удалить выбранное");               // the new home is selected
            Assert.Equal(8, H.Geo<Home>(p).Count);
            H.Menu(f, "Правка", "Выбор");
            // Selects the pole added at (40, 40), which the drop closure is then placed on.
            H.Click(f, new PointF(40, 40));
            H.Menu(f, "Правка", "Дроп-муфта на выбранную опору");
            Assert.Single(H.Net<DropNode>(p));
        }
    
        [Fact]
        public void NetworkMenus()
        {
            var f = TownByMenu();
            var p = f.project;
            // Compares exact runtime type names, so a subclass does not count under its base class
            // name.
            System.Func<string, int> count = name => H.Net<NetElement>(p).Count(x => x.GetType().Name == name);
            H.Menu(f, "Сеть", "Сгенерировать пролеты");
            Assert.Equal(5, count("CableRun"));                     // with с6-о5
            H.Menu(f, "Сеть", "Исправить пролеты столбов");
            H.Menu(f, "Сеть", "Сгенерировать пролеты к домам");
            Assert.Equal(8, count("HomeRun"));

            H.Click(f, new PointF(-5, 20), MouseButtons.Left, new PointF(65, -20));   // homes 1-4
            H.Menu(f, "Сеть", "Подключить выбранные дома к новой муфте");
            Assert.Equal(1, count("DropNode"));
            // Connecting the four selected homes marks all four as connected.
            Assert.Equal(4, p.NumberOfConnected);
            // The fifth home in list order.
            var home5 = H.Geo<Home>(p)[4];
            H.Click(f, home5.Coords);
            H.Menu(f, "Сеть", "Подключить выбранный дом");
            Assert.True(home5.Connected);
            H.Menu(f, "Сеть", "Отключить выбранный дом");
            Assert.False(home5.Connected);

            var dn = H.Net<DropNode>(p).Single();
            H.Click(f, dn.BasePole.Coords);             // a pole is picked before its closure
            // The selection is replaced by hand so that the drop closure alone is selected.
            p.SelectedElementsClear(); dn.Selected = true; p.SelectedElements.Add(dn);
            H.Menu(f, "Правка", "Перенести дроп-муфту");
            H.Click(f, new PointF(0, 0));
            // The closure moves to the pole at (0, 0), which is о1.
            Assert.Equal("о1", H.Net<DropNode>(p).Single().BasePole.name);

            H.Menu(f, "Сеть", "Удалить дроп-кластеры");
            Assert.Equal(0, count("DropNode"));
            H.Menu(f, "Сеть", "Кластеризация");
            Assert.NotEqual(0, count("DropNode"));
            // Clustering connects all 8 homes again after the clusters were removed.
            Assert.Equal(8, p.NumberOfConnected);

            H.Menu(f, "Сеть", "Сгенерировать трос");
            Assert.NotEqual(0, count("MessengerRun"));
            H.Menu(f, "Сеть", "Удалить трос");
            Assert.Equal(0, count("MessengerRun"));
            H.Menu(f, "Правка", "Добавить трос");
            H.Click(f, new PointF(0, 0));
            H.Click(f, new PointF(40, 0));
            // Two clicks give one messenger run after the generated ones were removed.
            Assert.Equal(1, count("MessengerRun"));

            H.Menu(f, "Правка", "Фидерный кабель");
            H.Click(f, new PointF(0, 0));
            H.Click(f, new PointF(80, 0));
            H.Click(f, new PointF(80, 0), MouseButtons.Right);
            // After the right click, exactly one feeder cable exists.
            Assert.Equal(1, p.NumberOfFeeders);
            H.Menu(f, "Сеть", "Удалить фидерные кабели");
            Assert.Equal(0, p.NumberOfFeeders);

            H.Menu(f, "Правка", "Выбор");
            H.Click(f, new PointF(0, 0));
            // Places a distribution closure on the pole at (0, 0), which was selected just before.
            H.Menu(f, "Правка", "Распределительная муфта на выбранную опору");
            H.Menu(f, "Правка", "Распределительный кабель");
            H.Click(f, new PointF(0, 0));
            H.Click(f, new PointF(160, 0));
            H.Menu(f, "Правка", "Завершить кабель");
            Assert.Equal(1, p.NumberOfDistrCables);
            H.Menu(f, "Сеть", "Присвоить имена");
            // Naming gives the single distribution closure the name РМ01.
            Assert.Equal("РМ01", H.Net<DistrNode>(p).Single().name);
            H.Menu(f, "Сеть", "Удалить распределительные кабели");
            Assert.Equal(0, p.NumberOfDistrCables);
            // Toggles the distribution cable layer before the one-pole case is tried.
            H.Menu(f, "Вид", "Распределительные кабели");
            H.Menu(f, "Правка", "Распределительный кабель");
            H.Click(f, new PointF(0, 0));
            H.Click(f, new PointF(0, 0));
            H.Menu(f, "Правка", "Завершить кабель");               // one pole: nothing to draw
            Assert.Equal(1, p.NumberOfDistrCables);
            H.Menu(f, "Сеть", "Удалить распределительные кабели");

            // Sends the report to a temp file so the test can read it back.
            Stat.FileName = Path.GetTempFileName();
            H.Menu(f, "Сеть", "Отчет по дроп-кабелям");
            Assert.Contains("ДК", File.ReadAllText(Stat.FileName));
            H.Menu(f, "Сеть", "Архив подключенных домов");
            // The archive needs a saved project, so the first attempt only shows a message.
            Assert.Contains("Сначала сохраните проект", H.Messages(f));
            H.Menu(f, "Файл", "Сохранить...", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".grx"));
            H.Menu(f, "Сеть", "Архив подключенных домов");
            // After saving, all 8 connected homes go into the archive.
            Assert.Contains("Домов в архиве: 8", H.Messages(f));
        }

        [Fact]
        public void LayersAreShownAndHidden()
        {
            var f = TownByMenu();
            // Single throws if the label is missing or appears twice, so a renamed menu fails
            // here.
            var view = (ToolStripMenuItem)f.menu.Items.Cast<ToolStripItem>().Single(x => x.Text == "Вид");
            var poles = (ToolStripMenuItem)view.DropDownItems.Cast<ToolStripItem>().Single(x => x.Text == "Опоры");
            poles.PerformClick();
            Assert.False(f.project.ViewPoles);
            // A second click flips ViewPoles back to true.
            poles.PerformClick();
            Assert.True(f.project.ViewPoles);
        }
    }
}
