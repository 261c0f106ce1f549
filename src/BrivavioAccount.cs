/*
 * Keeps a device's licence sign-in state and spends server-side credits on each image job. Load
 * restores the key, device id and offline deadline from a JSON file in the account directory.
 * Activate, Check and SignOut change that state through Post, which sends every request to the
 * licensing functions. Begin reserves one credit, records the reservation in a second JSON journal
 * and starts a heartbeat timer; Commit or Release stops the timer and settles the job on a pool
 * thread, and Recover resends any settlement still in the journal. Gate serialises access to both
 * files, the timer table and the in-flight set Live, while Plans, Usage, Summary and the label
 * helpers only read the last status reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PacaScale
{
    internal static class BrivavioAccount
    {
        private const string Api = "https://licensing.example/functions/v1";
        /// <summary>
        /// Sent in the apikey header of every request built by Post.
        /// </summary>
        private const string PublishableKey = "YOUR_PUBLISHABLE_KEY";
        public const string Product = "pacascale";
        public const string PricingFallback = "https://pricing.example/#pricing";
        /// <summary>
        /// Sent as app_version in activation, check and reserve bodies, and used in the User-Agent
        /// header.
        /// </summary>
        public static string AppVersion = "1.1.1";

        /// <summary>
        /// A single lock for the journal file, the Beats and Live collections and the status
        /// fields. Monitor locks are re-entrant, so SetPending can call Pending while it already
        /// holds Gate.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// When the environment variable is set, it replaces the per-user application data folder
        /// as the home of both JSON files.
        /// </summary>
        private static readonly string Dir = Environment.GetEnvironmentVariable("PACASCALE_ACCOUNT_DIR") ??
            Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "Brivavio"), "PacaScale");
        private static string StateFile { get { return Path.Combine(Dir, "account.json"); } }
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// One heartbeat timer per reserved request id. It is added in Begin and disposed by
        /// StopBeat.
        /// </summary>
        private static readonly Dictionary<string, System.Threading.Timer> Beats =
            new Dictionary<string, System.Threading.Timer>();
        /// <summary>
        /// Request ids that this process is using or settling right now. Recover skips them, so it
        /// never sends a second settlement for a job that is still active or being settled here.
        /// </summary>
        private static readonly HashSet<string> Live = new HashSet<string>();

        public static string LicenseKey { get; private set; }
        public static string DeviceId { get; private set; }
        public static Dictionary<string, object> LastStatus { get; private set; }
        // Offline token deadline (paid users only).
        private static string OfflineUntil;

        static BrivavioAccount()
        {
            // Adds TLS 1.2 to the protocols already enabled rather than replacing them. Platforms
            // that reject the flag are ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch {}
            // Runs once, before any member is used, so DeviceId is set before the first request is
            // built.
            Load();
        }
        public static string CreditsLabel(int remaining, int total, int bonus = 0)
        {
            // For example, CreditsLabel(12, 15, 3) gives "12/15 credits remaining · +3 bonus", and
            // a bonus of 0 or less leaves out the suffix.
            return remaining + "/" + total + " credits remaining" +
                   (bonus > 0 ? " · +" + bonus + " bonus" : "");
        }

        // ===================== safety net =====================
        // Every reserved job is journalled on disk until the server has accepted
        // the settlement. A process that dies mid-job therefore leaves the job
        // behind, and the next Recover sends the pending commit/release.
        // Entries that fail with a network error stay queued and are retried.
        private static string PendingFile { get { return Path.Combine(Dir, "pending.json"); } }

        private static Dictionary<string, object> Pending()
        {
            // A missing or unreadable journal gives an empty dictionary, so callers see "nothing
            // pending" instead of an exception.
            lock (Gate) { try { if (File.Exists(PendingFile))
                return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(PendingFile, Encoding.UTF8)) ?? new Dictionary<string, object>();
            } catch {} return new Dictionary<string, object>(); }
        }
        /// <summary>
        /// A null value removes the entry and any other value replaces it. The read, change and
        /// write all happen under Gate, so two settlements cannot overwrite each other's edits.
        /// </summary>
        private static void SetPending(string rid, Dictionary<string, object> v)
        {
            lock (Gate) {
                var p = Pending();
                if (v == null) p.Remove(rid); else p[rid] = v;
                try { Directory.CreateDirectory(Dir);
                      // Write failures are ignored, so the in-memory change is lost and the
                      // journal on disk stays as it was.
                      File.WriteAllText(PendingFile, Json.Serialize(p), Encoding.UTF8); } catch {}
            }
        }
        /// <summary>
        /// Reads the job token from the journal each time instead of caching it, so a heartbeat
        /// stops sending once the entry is removed.
        /// </summary>
        private static string TokenOf(string rid)
        {
            var p = Pending(); object v;
            return p.TryGetValue(rid, out v) ? Str(v as Dictionary<string, object>, "token") : null;
        }
        /// <summary>
        /// The licence key recorded when the job was reserved. This lets a settlement use the
        /// original key after a sign-out or a key change.
        /// </summary>
        private static string KeyOf(string rid)
        {
            var p = Pending(); object v;
            return p.TryGetValue(rid, out v) ? Str(v as Dictionary<string, object>, "key") : null;
        }
        private static void StopBeat(string rid)
        {
            lock (Gate) {
                System.Threading.Timer t;
                if (Beats.TryGetValue(rid, out t)) { t.Dispose(); Beats.Remove(rid); }
            }
        }
        /// <summary>Settle any reservation a previous crash left behind.</summary>
        public static int Recover()
        {
            // Returns 0 without touching the journal when no one is signed in. Entries stay until
            // a later call made while signed in.
            if (string.IsNullOrEmpty(LicenseKey)) return 0;
            int settled = 0;
            // Iterates over a snapshot read once. Entries added during the loop are left for the
            // next call.
            foreach (var kv in Pending()) {
                // Guarded, so the same job is never settled on two threads at once.
                lock (Gate) { if (!Live.Add(kv.Key)) continue; }
                try
                {
                    // A second thread may have settled and removed this entry after the snapshot
                    // was taken.
                    if (!Pending().ContainsKey(kv.Key)) continue; // settled on another thread
                    var job = kv.Value as Dictionary<string, object>;
                    // Entries without a want field are released, so a credit is refunded rather
                    // than spent.
                    string want = Str(job, "want") ?? "release";
                    var r = Post("usage", Body(
                        "action", want, "request_id", kv.Key, "job_token", Str(job, "token"),
                        "reason", want == "release" ? "recovered after the app stopped" : null,
                        "license_key", Str(job, "key") ?? LicenseKey, "device_id", DeviceId));
                    // Any reply below 500, including a 4xx rejection, removes the entry. A network
                    // error or a 5xx reply keeps it for the next call.
                    if (!r.NetworkError && r.Status < 500) { SetPending(kv.Key, null); settled++; }
                }
                finally { lock (Gate) { Live.Remove(kv.Key); } }
            }
            return settled;
        }

        private static void Load()
        {
            try {
                if (File.Exists(StateFile)) {
                    var obj = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(StateFile, Encoding.UTF8));
                    // Any field missing from the file stays null; a corrupt file is ignored
                    // completely.
                    LicenseKey = Str(obj, "license_key");
                    DeviceId = Str(obj, "device_id");
                    OfflineUntil = Str(obj, "offline_until");
                }
            } catch {}
            if (string.IsNullOrEmpty(DeviceId)) {
                // Gives a fresh install a stable id of "dev-" plus 32 hex digits, saved at once so
                // later launches reuse it.
                DeviceId = "dev-" + Guid.NewGuid().ToString("N");
                Save();
            }
        }
        private static void Save()
        {
            try {
                Directory.CreateDirectory(Dir);
                var obj = new Dictionary<string, object>();
                obj["device_id"] = DeviceId;
                // A signed-out state saves only device_id, which drops the stored key and offline
                // deadline from the file.
                if (!string.IsNullOrEmpty(LicenseKey)) obj["license_key"] = LicenseKey;
                // The offline deadline is kept only while signed in.
                if (!string.IsNullOrEmpty(LicenseKey) && !string.IsNullOrEmpty(OfflineUntil))
                    obj["offline_until"] = OfflineUntil;
                File.WriteAllText(StateFile, Json.Serialize(obj), Encoding.UTF8);
            } catch {}
        }

        // ===================== API =====================
        public static Result Activate(string key, string deviceName)
        {
            // Normalises the input, so " abc-1 " is sent and stored as "ABC-1", and a null key
            // becomes an empty string.
            string clean = (key ?? "").Trim().ToUpperInvariant();
            var res = Post("license", Body(
                "action", "activate", "license_key", clean, "device_id", DeviceId,
                "device_name", deviceName, "app", Product, "app_version", AppVersion));
            // A 2xx reply is not enough: the body must also say valid is true. Only then is the
            // key stored and saved to disk.
            if (res.Ok && Bool(res.Body, "valid")) {
                lock (Gate) {
                    LicenseKey = clean;
                    LastStatus = res.Body;
                }
                RememberOffline(res.Body);
                Save();
            } else if (res.Message == null) {
                // An error message that Read already filled in is kept. Otherwise message, then
                // error, then a fixed text is used.
                res.Message = Str(res.Body, "message") ?? Str(res.Body, "error") ?? "Activation failed.";
            }
            return res;
        }
        public static Result Check()
        {
            if (string.IsNullOrEmpty(LicenseKey))
                return new Result { Status = 0, Message = "Not signed in." };
            var res = Post("license", Body(
                "action", "check", "license_key", LicenseKey, "device_id", DeviceId,
                "app", Product, "app_version", AppVersion));
            // A failed check keeps the earlier LastStatus and offline deadline.
            if (res.Ok) { lock (Gate) { LastStatus = res.Body; } RememberOffline(res.Body); Save(); }
            return res;
        }
        // Only a paid subscription earns an offline deadline.
        private static void RememberOffline(Dictionary<string, object> body)
        {
            // Any other tier clears the deadline, so dropping from paid to free removes offline
            // use at the next successful activate or check.
            OfflineUntil = Str(body, "tier") == "paid" ? Str(body, "offline_until") : null;
        }
        private static bool PaidOfflineAllowed()
        {
            DateTime t;
            // The deadline is read as UTC and must still lie in the future. An unparsable value
            // counts as no offline allowance.
            return !string.IsNullOrEmpty(OfflineUntil) &&
                   DateTime.TryParse(OfflineUntil, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t) &&
                   t > DateTime.UtcNow;
        }
        public static void SignOut()
        {
            string key = LicenseKey;
            // The local state is cleared and saved before the server is told. Sign-out therefore
            // works offline, and the result of the deactivation is never read.
            lock (Gate) { LicenseKey = null; LastStatus = null; OfflineUntil = null; }
            Save();
            if (!string.IsNullOrEmpty(key))
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    // Uses the key captured before it was cleared, because LicenseKey is already
                    // null when this runs.
                    Post("license", Body("action", "deactivate", "license_key", key, "device_id", DeviceId));
                });
        }

        /// <summary>
        /// Reserve a single-image enhancement. Never call on the UI thread —
        /// this blocks on the network. On success, a background heartbeat
        /// keeps the reservation alive until Commit/Release is called.
        /// </summary>
        public static Decision Begin()
        {
            // The id is created before the sign-in check, so every Decision returned here, the
            // not-signed-in case included, has a RequestId.
            string rid = "pcs-" + Guid.NewGuid().ToString("N");
            if (string.IsNullOrEmpty(LicenseKey))
                return new Decision { Allowed = false, RequestId = rid, Reason = "not_signed_in",
                    Message = "Sign in with your free Brivavio account to use PacaScale Studio." };

            var res = Post("usage", Body(
                "action", "reserve", "product", Product, "request_id", rid, "units", 1,
                "license_key", LicenseKey, "device_id", DeviceId, "app_version", AppVersion));
            // A network error or 5xx reply is treated as offline. Only a paid deadline that is
            // still valid allows the job.
            if (res.NetworkError || res.Status >= 500) {
                if (PaidOfflineAllowed())
                    return new Decision { Allowed = true, Offline = true, RequestId = null,
                        Tier = "paid", Message = "Offline: using your subscription's offline allowance." };
                return new Decision { Allowed = false, RequestId = rid, Reason = "offline",
                    Message = "Free credits need an internet connection. Please reconnect and try again." };
            }

            var d = new Decision {
                Allowed   = Bool(res.Body, "allowed"),
                RequestId = rid,
                Reason    = Str(res.Body, "reason"),
                Message   = Str(res.Body, "message") ?? Str(res.Body, "error"),
                Tier      = Str(res.Body, "tier"),
                Remaining = Int(res.Body, "remaining"),
                Limit     = Int(res.Body, "daily_credits") ?? Int(res.Body, "limit"),
                ResetsAt  = Str(res.Body, "resets_at"),
                Bonus     = Int(res.Body, "bonus")
            };
            string token = Str(res.Body, "job_token");
            // A journal entry and heartbeat exist only when the job is allowed and the server
            // returned a job token.
            if (d.Allowed && token != null) {
                // Journal the reservation first, so a hard kill now still
                // releases the credit on the next launch.
                var job = new Dictionary<string, object>();
                job["token"] = token; job["want"] = "release";
                job["at"] = DateTime.UtcNow.ToString("o");
                job["key"] = LicenseKey;
                // Marks the job as active before it is journalled, so a Recover running on another
                // thread cannot release it in the meantime.
                lock (Gate) { Live.Add(rid); }
                SetPending(rid, job);
                // The server's interval is clamped to 30–600 seconds and then converted to
                // milliseconds: 300 gives 300000 ms, 10 gives 30000 ms and 900 gives 600000 ms. A
                // missing value uses 300 seconds.
                int sec = Math.Max(30, Math.Min(Int(res.Body, "heartbeat_seconds") ?? 300, 600)) * 1000;
                // Captured so the heartbeat keeps using the key that made the reservation, even
                // after SignOut clears LicenseKey.
                string key = LicenseKey;
                var timer = new System.Threading.Timer(delegate {
                    string t = TokenOf(rid);
                    // Once the journal entry is gone, the timer keeps firing but sends nothing
                    // until StopBeat disposes it.
                    if (t != null)
                        Post("usage", Body("action", "heartbeat", "request_id", rid,
                            "job_token", t, "license_key", key, "device_id", DeviceId));
                }, null, sec, sec);
                lock (Gate) { Beats[rid] = timer; }
            }
            // Gives a generic message when the server denied the job without giving any text.
            if (!d.Allowed && d.Message == null) d.Message = "This enhancement is not available right now.";
            return d;
        }
        /// <summary>Settle a reserved single-image job.</summary>
        public static void Commit(string requestId)
        {
            if (string.IsNullOrEmpty(requestId)) return;
            // The timer is stopped before settling, so no heartbeat follows the commit.
            StopBeat(requestId);
            Settle(requestId, "commit", null);
        }
        /// <summary>Refund a reserved job that failed before finishing.</summary>
        public static void Refund(string requestId)
        {
            // Sends a release with reason "failed" and does not wait.
            Release(requestId, "failed");
        }

        /// <summary>
        /// Release a reserved job with an explicit reason.
        /// waitMs lets the caller wait briefly while the release is sent.
        /// </summary>
        public static void Release(string requestId, string reason, int waitMs = 0)
        {
            if (string.IsNullOrEmpty(requestId)) return;
            StopBeat(requestId);
            // A null reason becomes "failed". waitMs is passed on to Settle.
            Settle(requestId, "release", reason ?? "failed", waitMs);
        }

        private static void Settle(string requestId, string action, string reason, int waitMs = 0)
        {
            var done = new System.Threading.ManualResetEvent(false);
            // The token and key come from the journal. Without a journal entry, the token is null
            // and the current LicenseKey is used.
            string token = TokenOf(requestId), key = KeyOf(requestId) ?? LicenseKey;
            // With no key, nothing is sent and the journal is left unchanged. Recover can pick the
            // entry up later.
            if (string.IsNullOrEmpty(key)) return;
            if (token != null) {
                var job = new Dictionary<string, object>();
                job["token"] = token; job["want"] = action; job["key"] = key;
                // The journal's want is rewritten to this action before sending. If the process
                // dies or the request fails, Recover sends a commit rather than the default
                // release.
                SetPending(requestId, job);
            }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                try {
                    // A null token or reason is left out of the body by Body rather than sent as
                    // null.
                    var r = Post("usage", Body("action", action, "request_id", requestId,
                        "job_token", token, "reason", reason,
                        "license_key", key, "device_id", DeviceId));
                    // A network failure leaves the job journalled on disk, so it
                    // is settled again by the next Recover.
                    if (!r.NetworkError && r.Status < 500) { SetPending(requestId, null); }
                    // Removed from Live only after the reply, so Recover does not resend a
                    // settlement that is still running.
                    lock (Gate) { Live.Remove(requestId); }
                }
                finally { try { done.Set(); } catch {} }
            });
            // Waits for the background post at most waitMs milliseconds and then returns either
            // way. With 0 it returns at once.
            if (waitMs > 0) done.WaitOne(waitMs);
        }

        public static List<Dictionary<string, object>> Plans()
        {
            var list = new List<Dictionary<string, object>>();
            if (LastStatus == null || !LastStatus.ContainsKey("plans")) return list;
            // JavaScriptSerializer turns JSON arrays into ArrayList, so any other type gives an
            // empty list.
            var arr = LastStatus["plans"] as ArrayList;
            if (arr == null) return list;
            foreach (var o in arr) {
                var p = o as Dictionary<string, object>;
                // Plans without a checkout URL are skipped.
                if (p != null && Str(p, "checkout_url") != null) list.Add(p);
            }
            return list;
        }

        public static string Money(int? minor, string currency)
        {
            if (minor == null) return "";
            // The amount is in minor units. For example, 150000 with "INR" gives "₹1,500", and
            // 12345 gives "₹123.45".
            decimal v = minor.Value / 100m;
            // A null currency is treated as INR. Other codes are used as a prefix, such as "USD
            // 123.45".
            string prefix = (currency ?? "INR") == "INR" ? "₹" : (currency + " ");
            // The en-IN culture groups digits in the Indian style, so 12345600 minor units shows
            // as "₹1,23,456".
            return prefix + v.ToString(minor.Value % 100 == 0 ? "#,##0" : "#,##0.00",
                                       CultureInfo.GetCultureInfo("en-IN"));
        }

        public static string PricingUrl {
            get { return Str(LastStatus, "pricing_url") ?? PricingFallback; }
        }
        public static string AccountUrl {
            get { return Str(LastStatus, "account_url"); }
        }
        /// <summary>Short string for a toolbar button: e.g. "12/15 credits".</summary>
        public static string Summary()
        {
            // The checks run from least to most state, so a missing key, a missing status and an
            // invalid licence each have their own label.
            if (string.IsNullOrEmpty(LicenseKey)) return "Sign in";
            var s = LastStatus;
            if (s == null) return "Account";
            if (!Bool(s, "valid")) return "Account issue";
            if (Str(s, "tier") == "paid") return "Unlimited";
            var u = Usage();
            if (u != null && Int(u, "limit") != null)
                return Int(u, "remaining") + "/" + Int(u, "limit") + " credits" +
                       ((Int(u, "bonus") ?? 0) > 0 ? " +" + Int(u, "bonus") + " bonus" : "");
            return "Free";
        }
        public static Dictionary<string, object> Usage()
        {
            var s = LastStatus;
            // Looks for the usage entry for this product. A top-level credits block, when present,
            // replaces its limit, remaining and by_product.
            if (s == null || !s.ContainsKey("usage")) return null;
            var arr = s["usage"] as ArrayList;
            if (arr == null) return null;
            foreach (var o in arr) {
                var d = o as Dictionary<string, object>;
                if (d != null && Str(d, "product") == Product) {
                    object cred;
                    var c = s.TryGetValue("credits", out cred) ? cred as Dictionary<string, object> : null;
                    if (c == null) return d;
                    var merged = new Dictionary<string, object>(d);
                    merged["limit"] = c.ContainsKey("daily_credits") ? c["daily_credits"] : d["limit"];
                    merged["remaining"] = c.ContainsKey("remaining") ? c["remaining"] : d["remaining"];
                    merged["by_product"] = c.ContainsKey("by_product") ? c["by_product"] : null;
                    // The bonus is 0 when credits has none, so callers can compare it without
                    // checking for null.
                    merged["bonus"] = c.ContainsKey("bonus") ? c["bonus"] : (object)0;
                    return merged;
                }
            }
            return null;
        }

        public static string ResetLabel(string iso)
        {
            // Shown in IST.
            DateTime dt;
            if (string.IsNullOrEmpty(iso) ||
                !DateTime.TryParse(iso, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                return "midnight IST";
            // Adds the fixed IST offset of 5:30, so 18:30 UTC shows as 12:00 AM IST on the next
            // day.
            var ist = dt.AddHours(5.5);
            return ist.ToString("d MMM, h:mm tt", CultureInfo.InvariantCulture) + " IST";
        }

        // ===================== HTTP + JSON =====================
        private static Dictionary<string, object> Body(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Reads the arguments as key/value pairs. Body("a", 1, "b", null) gives {a: 1}, and an
            // unpaired last key is ignored.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                if (kv[i + 1] != null) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        private static Result Post(string fn, Dictionary<string, object> body)
        {
            var res = new Result();
            try {
                var req = (HttpWebRequest)WebRequest.Create(Api + "/" + fn);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers["apikey"] = PublishableKey;
                req.UserAgent = "PacaScaleStudio/" + AppVersion;
                // Both connect and read/write time out after 12 seconds. A timeout surfaces as a
                // WebException with no response, so it counts as a network error.
                req.Timeout = 12000; req.ReadWriteTimeout = 12000;
                byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) Read(resp, res);
            }
            catch (WebException ex) {
                var resp = ex.Response as HttpWebResponse;
                // An HTTP error status is still a reply, so its status and body are read and
                // NetworkError stays false.
                if (resp != null) { using (resp) Read(resp, res); }
                else { res.NetworkError = true;
                       res.Message = "Can't reach the Brivavio licence server. Check your internet connection."; }
            }
            catch (Exception ex) { res.NetworkError = true; res.Message = ex.Message; }
            return res;
        }

        private static void Read(HttpWebResponse resp, Result res)
        {
            res.Status = (int)resp.StatusCode;
            try {
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    // A body that is not a JSON object leaves Body as the empty dictionary set up
                    // by Result.
                    var obj = Json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    if (obj != null) res.Body = obj;
                }
            } catch {}
            if (!res.Ok)
                res.Message = Str(res.Body, "message") ?? Str(res.Body, "error");
        }

        // ---------- small helpers ----------
        public static string Str(Dictionary<string, object> d, string k)
        {
            if (d == null) return null;
            // Non-string values are formatted with the invariant culture, so a number 1.5 becomes
            // "1.5".
            object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }
        public static bool Bool(Dictionary<string, object> d, string k)
        {
            // Only a real JSON boolean true counts. A string such as "true" gives false.
            object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }
        public static int? Int(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            // A value that cannot be converted gives null instead of throwing.
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return null; }
        }

        public class Result
        {
            /// <summary>
            /// 0 means no HTTP reply was read, either because of a network error or a local check.
            /// </summary>
            public int Status;
            public bool NetworkError;
            public string Message;
            public Dictionary<string, object> Body = new Dictionary<string, object>();
            /// <summary>
            /// Ok covers only 2xx statuses, so a network error is never Ok.
            /// </summary>
            public bool Ok { get { return Status >= 200 && Status < 300; } }
        }
        public class Decision
        {
            /// <summary>
            /// Offline is true only for jobs allowed from the paid offline deadline, and those have
            /// no RequestId to settle.
            /// </summary>
            public bool Allowed, Offline;
            public string RequestId, Reason, Message, Tier, ResetsAt;
            public int? Remaining, Limit, Bonus;
        }
    }
}
