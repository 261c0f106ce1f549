using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PacaScale.Tests
{
    /// <summary>
    /// Opens MainForm as Program does, with its files (engine stand-in, ffmpeg) taken from the
    /// test output folder, and reaches its private members by name.
    /// </summary>
    internal static class AppHost
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "pacascale-tests-" + Process.GetCurrentProcess().Id);
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        static AppHost()
        {
            Directory.CreateDirectory(Temp);
            // Account state goes to a folder of the run's own; no licence key is ever written.
            Environment.SetEnvironmentVariable("PACASCALE_ACCOUNT_DIR", Path.Combine(Temp, "account"));
            // The windows' own update checks go to a closed port here, never to the real feed.
            Environment.SetEnvironmentVariable("BRIVAVIO_UPDATES_URL", NoFeed);
        }

        public const string NoFeed = "http://127.0.0.1:1/updates.json";

        /// <summary>Settings as on a first start, with the intro off and the tour done.</summary>
        public static void FreshSettings()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Brivavio\PacaScale", false);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Brivavio\PacaScale"))
            {
                k.SetValue("Intro", 0);
                k.SetValue("TourDone", 1);
            }
        }

        public static MainForm Open(params string[] files)
        {
            FreshSettings();
            return Reopen(files);
        }

        /// <summary>Opens the window again on the settings the last one left.</summary>
        public static MainForm Reopen(params string[] files)
        {
            MainForm f = new MainForm(files);
            Set(f, "_exeDir", Dir);
            Call(f, "PopulateGpus");
            f.Show();
            Pump(() => f.Visible, 5000);
            Pump(() => false, 300);
            return f;
        }

        public static object Get(object o, string name)
        {
            Type t = o as Type ?? o.GetType();
            object self = o is Type ? null : o;
            FieldInfo fi = t.GetField(name, Any);
            if (fi != null) return fi.GetValue(self);
            return t.GetProperty(name, Any).GetValue(self, null);
        }

        public static T Get<T>(object o, string name) { return (T)Get(o, name); }

        public static void Set(object o, string name, object value)
        {
            Type t = o as Type ?? o.GetType();
            t.GetField(name, Any).SetValue(o is Type ? null : o, value);
        }

        public static object Call(object o, string name, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            return t.GetMethod(name, Any).Invoke(o is Type ? null : o, args);
        }

        /// <summary>Runs the message loop until the condition holds; false on timeout.</summary>
        public static bool Pump(Func<bool> done, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Starts a job the way StartOrCancel does once BeginUse has allowed it, and waits for its end.</summary>
        public static void Enhance(MainForm f, string input, string output, int timeoutMs = 60000)
        {
            Set(f, "_inPath", input);
            Set(f, "_outPath", output);
            Call(f, "LaunchEnhance");
            Assert.True(Pump(() => !Get<bool>(f, "_running"), timeoutMs), "the job did not end");
        }

        public static string Stage(MainForm f) { return Get<Control>(f, "_lblStage").Text; }

        /// <summary>Makes a small test clip with Debian's ffmpeg into the run's temp folder.</summary>
        public static string Media(string name, string args)
        {
            string path = Path.Combine(Temp, name);
            Run("ffmpeg", "-y -v error " + args + " \"" + path + "\"");
            Assert.True(File.Exists(path), "ffmpeg made no " + name);
            return path;
        }

        /// <summary>ffprobe's value(s) for the first video stream, e.g. "width,height" or "r_frame_rate".</summary>
        public static string Probe(string path, string entries, string stream = "v:0")
        {
            return Run("ffprobe", "-v error -select_streams " + stream + " -show_entries stream=" + entries + " -of csv=p=0 \"" + path + "\"").Trim();
        }

        private static string Run(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }
    }
}
