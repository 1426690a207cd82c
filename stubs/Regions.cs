// Stand-in for the host program's API: a worksheet's regions and the enumerator handed to a plug-in.
using System.Collections.Generic;
using System.Drawing;
using SMath.Manager;

namespace SMath.Control
{
    public class RegionBase
    {
        readonly string text;

        /// <summary>kind is the name of the assembly that the region comes from, e.g. "text".</summary>
        public RegionBase(string kind, string text)
        {
            Kind = kind;
            this.text = text;
        }

        public string Kind { get; }

        public override string ToString()
        {
            return text;
        }

        /// <summary>Draws the region's text in black on white.</summary>
        public Bitmap DrawToBitmap()
        {
            Font font = SystemFonts.DefaultFont;
            Size size;
            using (Bitmap probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            {
                size = Size.Ceiling(g.MeasureString(text, font));
            }
            Bitmap bitmap = new Bitmap(size.Width + 1, size.Height + 1);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.DrawString(text, font, Brushes.Black, 0, 0);
            }
            return bitmap;
        }
    }

    public class RegionEvaluable : RegionBase
    {
        public RegionEvaluable(Term[] terms) : base("math", string.Empty)
        {
            Terms = terms;
        }

        public Term[] Terms { get; }
    }

    public static class Worksheet
    {
        public static string AssemblyFileName(RegionBase region)
        {
            return region.Kind;
        }
    }

    public class RegionsEnumerator
    {
        readonly IList<RegionBase> regions;

        public RegionsEnumerator(IList<RegionBase> regions)
        {
            this.regions = regions;
            CurrentIndex = -1;
        }

        public int CurrentIndex { get; private set; }
        public RegionBase Current { get { return regions[CurrentIndex]; } }

        public bool MoveNext()
        {
            return ++CurrentIndex < regions.Count;
        }
    }
}
