/*
 * Digit pictures drawn on homes, embedded in the exe from Properties/_0.png ... _9.png. The art is
 * missing: each picture is a blank placeholder of 25 by 42 pixels.
 */
using System.Drawing;

namespace GartaRex.Properties
{
    internal static class Resources
    {
        static Bitmap Digit(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("GartaRex.Properties." + name + ".png"));
        }
        internal static Bitmap _0 { get { return Digit("_0"); } }
        internal static Bitmap _1 { get { return Digit("_1"); } }
        internal static Bitmap _2 { get { return Digit("_2"); } }
        internal static Bitmap _3 { get { return Digit("_3"); } }
        internal static Bitmap _4 { get { return Digit("_4"); } }
        internal static Bitmap _5 { get { return Digit("_5"); } }
        internal static Bitmap _6 { get { return Digit("_6"); } }
        internal static Bitmap _7 { get { return Digit("_7"); } }
        internal static Bitmap _8 { get { return Digit("_8"); } }
        internal static Bitmap _9 { get { return Digit("_9"); } }
    }
}
