using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Net;

namespace PacaScale {
    internal static class Updates {
        private const string DefaultUrl = "https://updates.example/updates.json";

        public sealed class Info {
            public bool Available, Suite, FeedOk;
            public string Name, Version, Url, Current;
            public string[] Notes = new string[0];
            public string[] CurrentNotes = new string[0];
        }

        private static readonly Regex Plain = new Regex(@"^\d+(\.\d+){0,3}$");

        /// <summary>
        /// Keeps at most 8 notes, collapses whitespace runs to single spaces, skips non-strings and
        /// blanks, and cuts each note to 160 chars.
        /// </summary>
        public static string[] CleanNotes(Dictionary<string, object> entry) {
            var list = new List<string>();
            if (entry == null) return list.ToArray();
            object raw;
            if (!entry.TryGetValue("notes", out raw)) return list.ToArray();
            var arr = raw as object[];
            if (arr == null) return list.ToArray();
            foreach (var o in arr) {
                if (list.Count >= 8) break;
                var s = o as string;
                if (s == null) continue;
                s = Regex.Replace(s, @"\s+", " ").Trim();
                if (s.Length == 0) continue;
                list.Add(s.Length > 160 ? s.Substring(0, 160) : s);
            }
            return list.ToArray();
        }

        public static string[] CurrentNotes(object feed, string product, string current) {
            var apps = Obj(feed as Dictionary<string, object>, "apps");
            var a = Obj(apps, product);
            var fv = Parse(Str(a, "version"));
            var cv = Parse(current);
            if (fv == null || cv == null) return new string[0];
            for (var i = 0; i < 4; i++) if (fv[i] != cv[i]) return new string[0];
            return CleanNotes(a);
        }

        /// <summary>
        /// Missing parts stay zero, so "2.1" becomes [2,1,0,0]. A part too large for int makes the
        /// whole parse return null.
        /// </summary>
        public static int[] Parse(object v) {
            var s = v as string;
            if (s == null || !Plain.IsMatch(s.Trim())) return null;
            var raw = s.Trim().Split('.');
            var p = new int[4];
            for (var i = 0; i < raw.Length; i++) {
                if (!int.TryParse(raw[i], out int n)) return null;
                p[i] = n;
            }
            return p;
        }

        /// <summary>
        /// Compares part by part from the left, so "2.10" is newer than "2.9". Equal or unparsable
        /// versions count as not newer.
        /// </summary>
        public static bool IsNewer(object latest, object current) {
            var a = Parse(latest);
            var b = Parse(current);
            if (a == null || b == null) return false;
            for (var i = 0; i < 4; i++) if (a[i] != b[i]) return a[i] > b[i];
            return false;
        }

        /// <summary>
        /// Suite install means the executable's parent folder holds BrivavioHub.exe. Any IO or path
        /// error counts as not suite.
        /// </summary>
        public static bool InstalledBySuite(string exeDir) {
            try {
                var parent = Directory.GetParent(exeDir);
                return parent != null && File.Exists(Path.Combine(parent.FullName, "BrivavioHub.exe"));
            } catch { return false; }
        }

        // The feed holds "apps" and an optional top-level "download_page".
        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) {
            object v; return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }
        private static string Str(Dictionary<string, object> d, string key) {
            object v; return d != null && d.TryGetValue(key, out v) ? v as string : null;
        }

        // Feed + product + running version + install type → banner or "you're up to date".
        // An app entry is "available" only if its own version beats the running one; a
        // suite-owned install swaps in the suite entry (name/version/notes) but falls back to
        // the feed's page.
        public static Info Evaluate(object feed, string product, string current, bool suite) {
            var none = new Info { Available = false, Current = current };
            var top = feed as Dictionary<string, object>;
            var apps = Obj(top, "apps");
            var app = Obj(apps, product);
            // Availability is decided by the app's own version even for suite installs, so a newer
            // suite alone never raises the banner.
            if (app == null || !IsNewer(Str(app, "version"), current)) return none;
            var cand = suite ? Obj(apps, "suite") : app;
            if (cand == null) return none;
            var page = Str(cand, "url") ?? Str(top, "download_page");
            // Only https pages are offered, so a feed cannot send the user to a plain http or
            // other scheme link.
            if (page == null || !page.StartsWith("https://", StringComparison.Ordinal)) return none;
            return new Info {
                Available = true, Suite = suite, Url = page,
                Name = Str(cand, "name") ?? (suite ? "Brivavio Suite" : "PacaScale"),
                Version = (suite ? Str(cand, "version") : null) ?? Str(app, "version"),
                Current = current, Notes = CleanNotes(cand),
            };
        }

        // A slow or failing feed is never an error state for the user — the app simply
        // doesn't know about updates.
        private static object Fetch() {
            var url = Environment.GetEnvironmentVariable("BRIVAVIO_UPDATES_URL");
            if (string.IsNullOrEmpty(url)) url = DefaultUrl;
            // The environment override accepts https, or plain http only to a loopback host.
            if (!url.StartsWith("https://") && !url.StartsWith("http://127.0.0.1")
                && !url.StartsWith("http://localhost")) return null;
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 5000;
            req.ReadWriteTimeout = 5000;
            req.Accept = "application/json";
            req.UserAgent = "PacaScaleStudio/" + BrivavioAccount.AppVersion;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var rdr = new StreamReader(stream, System.Text.Encoding.UTF8)) {
                // Reads at most 256K chars; a longer feed is cut off, fails to deserialize, and is
                // treated as no feed.
                var buf = new char[256 * 1024];
                var n = rdr.ReadBlock(buf, 0, buf.Length);
                return new System.Web.Script.Serialization.JavaScriptSerializer()
                    .DeserializeObject(new string(buf, 0, n));
            }
        }

        public static Info Check(string product, string current, string exeDir) {
            object feed = null;
            // Fetch errors leave feed null, so Evaluate returns "not available" and FeedOk ends up
            // false.
            try { feed = Fetch(); } catch { }
            try {
                var r = Evaluate(feed, product, current, InstalledBySuite(exeDir));
                r.FeedOk = feed != null;
                r.CurrentNotes = CurrentNotes(feed, product, current);
                return r;
            } catch { return new Info { Available = false, Current = current }; }
        }

    }
}
