/*
 * Writes the drop cable report of Project.DebugPrint to a text file, FileName in the working
 * directory: one line a drop node description, then "name<TAB>length" for each of its cables.
 */
using System.Globalization;
using System.IO;

namespace GartaRex
{
    public static class Stat
    {
        public static string FileName = "stat.txt";
        static StreamWriter writer;

        public static void PrintStat(string text)
        {
            if (writer == null) writer = new StreamWriter(FileName);
            writer.WriteLine(text);
        }

        public static void PrintStat(string name, float value)
        {
            PrintStat(name + "\t" + value.ToString("0.0", CultureInfo.InvariantCulture));
        }

        public static void close()
        {
            (writer ?? new StreamWriter(FileName)).Close();
            writer = null;
        }
    }
}
