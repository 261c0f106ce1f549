/*
 * Tests the update check against a JSON feed served over loopback HTTP, and also calls the version
 * parsing, note cleaning and evaluation helpers directly. WithFeed resets settings, starts a
 * listener that answers every request with the same body, and points the updates URL environment
 * variable at it while the action runs. Afterwards it sets the variable back to AppHost.NoFeed and
 * stops the listener. Feed builds a body with both an app entry and a suite entry, so the plain
 * and suite install paths can share one fixture. The last test writes a dismissed version to the
 * app's registry key between two opens of the main form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PacaScale.Tests
{
    public class UpdateTests
    {
        /// <summary>Serves one feed on loopback while the action runs, with BRIVAVIO_UPDATES_URL pointed at it.</summary>
        private static void WithFeed(string json, Action action)
        {
            AppHost.FreshSettings();
            // Binding to port 0 lets the OS pick a free port; the probe is stopped right away so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/updates.json";
            using (HttpListener http = new HttpListener())
            {
                // HttpListener prefixes must end with a slash; listening at the root means any
                // path gets an answer.
                http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                http.Start();
                // GetContext blocks until a request arrives and throws once the listener is
                // stopped; the empty catch ends the loop there, and IsBackground keeps the thread
                // from holding the process open.
                Thread server = new Thread(delegate()
                {
                    try
                    {
                        while (http.IsListening)
                        {
                            HttpListenerContext c = http.GetContext();
                            byte[] body = Encoding.UTF8.GetBytes(json);
                            c.Response.ContentType = "application/json";
                            c.Response.OutputStream.Write(body, 0, body.Length);
                            c.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true };
                server.Start();
                Environment.SetEnvironmentVariable("BRIVAVIO_UPDATES_URL", url);
                // The finally block resets the variable and stops the listener even when an
                // assertion throws, so later tests do not call a dead port.
                try { action(); }
                finally { Environment.SetEnvironmentVariable("BRIVAVIO_UPDATES_URL", AppHost.NoFeed); http.Stop(); }
            }
        }

        private static string Feed(string appVersion, string page)
        {
            // The double space in the note lets the tests show that cleaning collapses inner
            // whitespace to "Faster previews".
            return "{\"download_page\":\"" + page + "\",\"apps\":{\"pacascale\":{\"version\":\"" + appVersion + "\",\"notes\":[\"Faster  previews\"]},"
                 + "\"suite\":{\"version\":\"2026.2\",\"url\":\"https://suite.example/get\"}}}";
        }

        [Fact]
        public void CheckReadsTheFeedServedHere()
        {
            string plain = Path.Combine(AppHost.Temp, "plain", "app"), suite = Path.Combine(AppHost.Temp, "suite", "app");
            Directory.CreateDirectory(plain);
            Directory.CreateDirectory(suite);
            // A hub executable in the parent of the suite's app folder makes Check treat that
            // folder as a suite install and report the suite's version and URL.
            File.WriteAllText(Path.Combine(AppHost.Temp, "suite", "BrivavioHub.exe"), "");

            WithFeed(Feed("1.2.0", "https://get.example/pacascale"), delegate
            {
                Updates.Info i = Updates.Check("pacascale", "1.1.1", plain);
                Assert.True(i.Available && i.FeedOk);
                Assert.Equal("1.2.0", i.Version);
                Assert.Equal("https://get.example/pacascale", i.Url);
                Assert.Equal(new[] { "Faster previews" }, i.Notes);

                Updates.Info s = Updates.Check("pacascale", "1.1.1", suite);
                Assert.True(s.Available && s.Suite);
                Assert.Equal("2026.2", s.Version);
                Assert.Equal("https://suite.example/get", s.Url);
            });
            // When the feed version equals the running 1.1.1, nothing is offered, but FeedOk stays
            // true and the feed's notes come back as CurrentNotes.
            WithFeed(Feed("1.1.1", "https://get.example/pacascale"), delegate
            {
                Updates.Info i = Updates.Check("pacascale", "1.1.1", plain);
                Assert.False(i.Available);
                Assert.True(i.FeedOk);
                Assert.Equal(new[] { "Faster previews" }, i.CurrentNotes);
            });
            // A download page given over plain http is not offered, even though 1.2.0 is newer.
            WithFeed(Feed("1.2.0", "http://get.example/pacascale"), delegate
            {
                Assert.False(Updates.Check("pacascale", "1.1.1", plain).Available);
            });
        }

        [Fact]
        public void VersionAndNotesRules()
        {
            // "2.1" is padded to four parts; more than four parts, a non-numeric suffix, a part
            // too large for int, or a non-string value all give null.
            Assert.Equal(new[] { 2, 1, 0, 0 }, Updates.Parse("2.1"));
            Assert.Null(Updates.Parse("1.2.3.4.5"));
            Assert.Null(Updates.Parse("1.2-beta"));
            Assert.Null(Updates.Parse("99999999999"));
            Assert.Null(Updates.Parse(3));
            // Parts compare as numbers, so 10 beats 9; "2.1.0" and "2.1" pad to the same value,
            // and an unparseable version is never newer.
            Assert.True(Updates.IsNewer("2.10", "2.9"));
            Assert.False(Updates.IsNewer("2.1.0", "2.1"));
            Assert.False(Updates.IsNewer("x", "1.0"));

            object[] notes = new object[10];
            notes[0] = 7; notes[1] = "   "; notes[2] = new string('a', 200);
            for (int i = 3; i < notes.Length; i++) notes[i] = "n" + i;
            string[] clean = Updates.CleanNotes(new Dictionary<string, object> { { "notes", notes } });
            // Of the ten entries, the number 7 and the blank one are dropped, leaving 8; the
            // 200-character note is cut to 160, and the order is kept, so n9 comes last.
            Assert.Equal(8, clean.Length);
            Assert.Equal(160, clean[0].Length);
            Assert.Equal("n9", clean[7]);

            Dictionary<string, object> feed = new Dictionary<string, object> { { "apps", new Dictionary<string, object> {
                { "pacascale", new Dictionary<string, object> { { "version", "1.1.1" }, { "notes", new object[] { "Fixed" } } } } } } };
            // Notes are returned only when the entry's version matches the running version; any
            // other version gives an empty array.
            Assert.Equal(new[] { "Fixed" }, Updates.CurrentNotes(feed, "pacascale", "1.1.1"));
            Assert.Empty(Updates.CurrentNotes(feed, "pacascale", "1.1.0"));
            // A newer app entry without any download page is not offered.
            ((Dictionary<string, object>)((Dictionary<string, object>)feed["apps"])["pacascale"])["version"] = "1.2";
            Assert.False(Updates.Evaluate(feed, "pacascale", "1.1.1", false).Available);
        }

        [Fact]
        public void UpdateButtonShowsUntilThatVersionIsDismissed()
        {
            WithFeed(Feed("1.2.0", "https://get.example/pacascale"), delegate
            {
                using (MainForm f = AppHost.Open())
                {
                    // CheckUpdateAsync is invoked by name, and Pump waits up to ten seconds for
                    // the button to appear.
                    AppHost.Call(f, "CheckUpdateAsync");
                    Assert.True(AppHost.Pump(() => AppHost.Get<Control>(f, "_btnUpdate").Visible, 10000));
                    Control account = AppHost.Get<Control>(f, "_btnAccount"), update = AppHost.Get<Control>(f, "_btnUpdate");
                    Assert.True(update.Right <= account.Left);
                }
                // The dismissal stores the exact version string, so it suppresses only 1.2.0.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Brivavio\PacaScale")) k.SetValue("UpdateDismissed", "1.2.0");
                using (MainForm f = AppHost.Reopen())
                {
                    AppHost.Call(f, "CheckUpdateAsync");
                    // Waiting until _update is set makes sure the check has finished, so the
                    // hidden button is not merely a check still running.
                    Assert.True(AppHost.Pump(() => AppHost.Get(f, "_update") != null, 10000));
                    Assert.False(AppHost.Get<Control>(f, "_btnUpdate").Visible);
                }
            });
        }
    }
}
