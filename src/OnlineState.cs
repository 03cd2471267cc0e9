using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MouseMileage
{
    /// <summary>
    /// The online identity and the per-day counts, keyed by SyncSchedule.Day. Accepted holds the
    /// floored value the server last took for each day.
    /// </summary>
    public sealed class OnlineState
    {
        public string Id, Token, Nickname;
        public bool Registered;
        public long Legacy;
        public readonly Dictionary<string, double> Days = new Dictionary<string, double>();
        public readonly Dictionary<string, long> Accepted = new Dictionary<string, long>();

        public bool Enrolled { get { return !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(Token); } }

        public void Add(double pixels, DateTime utc)
        {
            string day = SyncSchedule.Day(utc);
            double value;
            Days.TryGetValue(day, out value);
            Days[day] = value + pixels;
        }

        public long Today(DateTime utc)
        {
            double value;
            Days.TryGetValue(SyncSchedule.Day(utc), out value);
            return (long)Math.Floor(value);
        }

        /// <summary>
        /// Day keys are "yyyy-MM-dd", so string order is date order.
        /// </summary>
        public long Week(DateTime utc)
        {
            string monday = SyncSchedule.Monday(utc), today = SyncSchedule.Day(utc);
            return (long)Math.Floor(Days.Where(d => string.CompareOrdinal(d.Key, monday) >= 0 && string.CompareOrdinal(d.Key, today) <= 0).Sum(d => d.Value));
        }

        public long Total { get { return Legacy + (long)Math.Floor(Days.Values.Sum()); } }

        /// <summary>
        /// Days whose floored count differs from what the server last accepted, oldest first, at
        /// most 60.
        /// </summary>
        public PendingDay[] Pending()
        {
            var pending = new List<PendingDay>();
            foreach (var day in Days.OrderBy(d => d.Key, StringComparer.Ordinal))
            {
                long pixels = (long)Math.Floor(day.Value), accepted;
                if (!Accepted.TryGetValue(day.Key, out accepted) || accepted != pixels) pending.Add(new PendingDay { day = day.Key, pixels = pixels });
                if (pending.Count == 60) break;
            }
            return pending.ToArray();
        }

        public void Accept(PendingDay[] pending)
        {
            foreach (PendingDay day in pending) Accepted[day.day] = day.pixels;
        }
    }

    public interface ISecretProtection
    {
        byte[] Protect(byte[] data);
        byte[] Unprotect(byte[] data);
    }

    /// <summary>
    /// DPAPI for the current Windows user.
    /// </summary>
    public sealed class UserSecretProtection : ISecretProtection
    {
        public byte[] Protect(byte[] data) { return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); }
        public byte[] Unprotect(byte[] data) { return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser); }
    }

    /// <summary>
    /// Keeps OnlineState in online.xml, falling back to online.xml.bak; the token is stored only
    /// in protected form.
    /// </summary>
    public sealed class OnlineStore
    {
        readonly string path;
        readonly ISecretProtection protection;

        public OnlineStore(string folder, ISecretProtection protection)
        {
            path = Path.Combine(folder, "online.xml");
            this.protection = protection ?? new UserSecretProtection();
        }

        /// <summary>
        /// Returns null when neither file can be read; a file with any bad value counts as
        /// unreadable.
        /// </summary>
        public OnlineState Load()
        {
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                try
                {
                    XElement root;
                    using (XmlReader reader = XmlReader.Create(candidate, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        root = XElement.Load(reader);
                    var state = new OnlineState
                    {
                        Id = (string)root.Element("id"),
                        Nickname = (string)root.Element("nickname"),
                        Registered = (bool)root.Element("registered"),
                        Legacy = (long)root.Element("legacy")
                    };
                    string token = (string)root.Element("token");
                    if (!string.IsNullOrEmpty(token)) state.Token = Encoding.UTF8.GetString(protection.Unprotect(Convert.FromBase64String(token)));
                    foreach (XElement day in root.Elements("day"))
                    {
                        string key = DateTime.ParseExact((string)day.Attribute("date"), "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        double pixels = double.Parse((string)day.Attribute("pixels"), CultureInfo.InvariantCulture);
                        if (double.IsNaN(pixels) || double.IsInfinity(pixels) || pixels < 0) throw new InvalidDataException();
                        state.Days[key] = pixels;
                        if (day.Attribute("accepted") != null) state.Accepted[key] = (long)day.Attribute("accepted");
                    }
                    if (state.Legacy < 0) throw new InvalidDataException();
                    return state;
                }
                catch (Exception) { }
            }
            return null;
        }

        public void Save(OnlineState state)
        {
            var root = new XElement("online",
                new XElement("id", state.Id ?? ""),
                new XElement("token", string.IsNullOrEmpty(state.Token) ? "" : Convert.ToBase64String(protection.Protect(Encoding.UTF8.GetBytes(state.Token)))),
                new XElement("nickname", state.Nickname ?? ""),
                new XElement("registered", state.Registered),
                new XElement("legacy", state.Legacy));
            foreach (var day in state.Days.OrderBy(d => d.Key, StringComparer.Ordinal))
            {
                long accepted;
                root.Add(new XElement("day", new XAttribute("date", day.Key), new XAttribute("pixels", day.Value.ToString("R", CultureInfo.InvariantCulture)),
                    state.Accepted.TryGetValue(day.Key, out accepted) ? new XAttribute("accepted", accepted) : null));
            }
            AtomicFile.Write(path, root.ToString());
        }
    }
}
