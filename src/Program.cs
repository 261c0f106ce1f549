using System;
using System.Windows.Forms;

namespace PacaScale
{
    internal static class Program
    {
        /// <summary>The arguments are files to open: one is loaded as the input, several make a queue.</summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Per-monitor DPI awareness (v2); where the call is missing the app runs DPI-virtualized.
            try { Native.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
        }
    }
}
