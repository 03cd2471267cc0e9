/*
 * Holds the theme choice and the colours and fonts that depend on it. Load reads the saved choice.
 * SetCute saves a new choice, flips Cute and raises Changed. Each colour property and Font reads
 * Cute on every call, so values fetched after a switch follow the new theme. Fonts are built once
 * per theme, size and weight, then reused. The static constructor registers the embedded fonts
 * before any member runs.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Xml.Linq;

namespace MouseMileage
{
    public static class Appearance
    {
        static string path;
        static Action changed;
        public static bool Cute { get; private set; }
        public static event Action Changed { add { changed += value; } remove { changed -= value; } }

        public static string Choose(string plain, string cute) { return Cute ? cute : plain; }

        public static void Load(string folder)
        {
            path = Path.Combine(folder, "appearance.xml");
            // The cute theme is the default when neither the file nor its .bak copy holds walk or
            // system. The first valid file wins, bad files are skipped silently, and Load raises
            // no Changed event.
            bool cute = true;
            foreach (string p in new[] { path, path + ".bak" }) try
            {
                string t = (string)XElement.Load(p).Element("theme");
                if (t == "walk" || t == "system") { cute = t == "walk"; break; }
            } catch { }
            Cute = cute;
        }

        public static void SetCute(bool value)
        {
            // Setting the current value does nothing: no write and no event. Before Load, path is
            // null and the choice lives only in memory.
            if (value == Cute) return;
            if (path != null) AtomicFile.Write(path, new XElement("appearance", new XElement("theme", value ? "walk" : "system")).ToString());
            Cute = value;
            if (changed != null) changed();
        }

        public static Color Background { get { return Cute ? Color.FromArgb(241, 233, 217) : Color.White; } }
        public static Color Paper { get { return Cute ? Color.FromArgb(255, 253, 244) : Color.White; } }
        public static Color Ink { get { return Cute ? Color.FromArgb(87, 73, 62) : Color.FromArgb(32, 37, 44); } }
        public static Color Muted { get { return Cute ? Color.FromArgb(137, 122, 103) : Color.FromArgb(107, 114, 128); } }
        public static Color Line { get { return Cute ? Color.FromArgb(203, 187, 158) : Color.FromArgb(224, 228, 234); } }
        public static Color Soft { get { return Cute ? Paper : Color.FromArgb(245, 247, 250); } }
        public static Color Accent { get { return Cute ? Color.FromArgb(96, 115, 87) : Color.FromArgb(39, 91, 193); } }
        public static Color Highlight { get { return Cute ? Color.FromArgb(228, 233, 214) : Color.FromArgb(237, 243, 255); } }

        static readonly PrivateFontCollection fonts = new PrivateFontCollection();
        [DllImport("gdi32.dll")] static extern IntPtr AddFontMemResourceEx(IntPtr data, uint length, IntPtr reserved, ref uint count);
        static readonly List<IntPtr> fontMemory = new List<IntPtr>();
        static readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();

        /// <summary>
        /// Each font resource found is copied into unmanaged memory held by fontMemory. It is then
        /// registered with the PrivateFontCollection for GDI+ and with GDI via
        /// AddFontMemResourceEx. A missing resource is skipped.
        /// </summary>
        static Appearance()
        {
            // GDI+ keeps this pointer; it must outlive the first paint.
            foreach (string n in new[] {"stair-hand-regular.ttf", "stair-hand-bold.ttf"}) using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(n)) if (s != null)
            {
                byte[] b = new byte[(int)s.Length]; s.Read(b, 0, b.Length);
                IntPtr p = Marshal.AllocCoTaskMem(b.Length); Marshal.Copy(b, 0, p, b.Length);
                fontMemory.Add(p); fonts.AddMemoryFont(p, b.Length); uint c = 0; AddFontMemResourceEx(p, (uint)b.Length, IntPtr.Zero, ref c);
            }
        }

        public static Font Font(float size, bool bold = false)
        {
            // Cute is part of the key, so each theme keeps its own Font objects for the same size
            // and weight.
            string key = Cute + "/" + size.ToString(CultureInfo.InvariantCulture) + "/" + bold;
            Font result;
            if (cache.TryGetValue(key, out result)) return result;
            // Segoe UI is used outside the cute theme or when no embedded family loaded. Bold
            // drops to regular if the family lacks it.
            FontFamily family = Cute && fonts.Families.Length > 0 ? fonts.Families[0] : new FontFamily("Segoe UI");
            FontStyle style = bold && family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
            // Cute fonts are enlarged, so a requested 10 becomes 13.2 points.
            result = new Font(family, size * (Cute ? 1.32f : 1f), style, GraphicsUnit.Point);
            cache[key] = result;
            return result;
        }
    }
}
