/*
 * Persists a DistanceCounter's total, today's distance and day as a small XML file. Loading reads
 * the main file or, if that fails, the .bak copy that each save over an existing file leaves
 * behind. Saves write a .tmp file first, so the main file is swapped rather than rewritten in
 * place. Loading also resets today's distance when the stored day is not the current date.
 */
using System;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace MouseMileage
{
    public sealed class DistanceStore
    {
        private readonly string path;
        public DistanceStore(string path)
        {
            this.path = path;
        }
        public void Load(DistanceCounter counter)
        {
            // The backup is tried only when the main file is missing, unreadable or fails a check;
            // if both fail, the counter keeps its current values.
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                try
                {
                    XElement r;
                    var settings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };
                    using (XmlReader reader = XmlReader.Create(candidate, settings))
                    {
                        r = XElement.Load(reader);
                    }
                    double total = double.Parse(
                        r.Element("total").Value,
                        CultureInfo.InvariantCulture);
                    double today = double.Parse(
                        r.Element("today").Value,
                        CultureInfo.InvariantCulture);
                    DateTime day = DateTime.ParseExact(
                        r.Element("day").Value,
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture);
                    // Rejects values a counter could not have built, such as a negative total or a
                    // today figure larger than the total.
                    if (double.IsNaN(total) || double.IsInfinity(total) || total < 0
                        || double.IsNaN(today) || double.IsInfinity(today) || today < 0
                        || today > total)
                    {
                        continue;
                    }
                    counter.Total = total;
                    counter.Today = today;
                    counter.Day = day;
                    // A file saved on an earlier day zeroes today's distance but keeps the total.
                    counter.CheckDay(DateTime.Today);
                    return;
                }
                catch (Exception) { }
            }
        }
        public bool Save(DistanceCounter counter)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var x = new XElement(
                    "mileage",
                    new XElement(
                        "total",
                        counter.Total.ToString("R", CultureInfo.InvariantCulture)),
                    new XElement(
                        "today",
                        counter.Today.ToString("R", CultureInfo.InvariantCulture)),
                    new XElement(
                        "day",
                        counter.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                // The "R" format above lets each double read back to the same value, and Replace
                // moves the old file to .bak in the same step as the swap.
                x.Save(path + ".tmp");
                if (File.Exists(path))
                {
                    File.Replace(path + ".tmp", path, path + ".bak");
                }
                else
                {
                    File.Move(path + ".tmp", path);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
