/*
 * Three static helpers for interface side effects: sounds switched by a flag kept in the registry,
 * progress on the taskbar button through COM, and fonts sized in pixels with a fallback face. Each
 * one builds its state lazily on first use and caches it in a static field, so no setup call or
 * order of calls is needed. Sounds and Taskbar swallow their failures, so a missing key, audio
 * device or COM object leaves the caller running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PacaScale
{
    /// <summary>Interface sounds: the embedded "name.wav" cues, while the user has them on.</summary>
    internal static class Sounds
    {
        private const string RegKey = @"Software\Brivavio\PacaScale";
        /// <summary>
        /// Stays null until On is first read, then caches the value, so later registry changes made
        /// elsewhere are not seen.
        /// </summary>
        private static bool? _on;

        /// <summary>Remembered in the registry like FinaleForm.On; a missing value means on.</summary>
        public static bool On
        {
            get
            {
                if (_on == null)
                {
                    try
                    {
                        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                        {
                            object v = k == null ? null : k.GetValue("Sounds");
                            // An absent key or value counts as on, and any non-zero number is on
                            // (0 is off, 2 is on). A non-numeric value makes Convert throw, and
                            // the catch then turns sounds on.
                            _on = v == null || Convert.ToInt32(v) != 0;
                        }
                    }
                    catch { _on = true; }
                }
                return _on.Value;
            }
            set
            {
                // The cache is set before the write, so the choice holds for this session even
                // when the registry write fails.
                _on = value;
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                        if (k != null) k.SetValue("Sounds", value ? 1 : 0);
                }
                catch { }
            }
        }

        /// <summary>Plays without waiting; a missing sound or audio device is ignored.</summary>
        public static void Play(string name)
        {
            if (!On) return;
            try
            {
                // The resource is looked up by name + ".wav" exactly as given, so the caller must
                // pass the full manifest resource name without its extension.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".wav");
                if (s == null) return;
                new SoundPlayer(s).Play();
            }
            catch { }
        }
    }

    /// <summary>Progress on the taskbar button through ITaskbarList3; does nothing where that is unavailable.</summary>
    internal static class Taskbar
    {
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            /// <summary>
            /// COM calls methods by vtable slot, so these must keep this exact order, including the
            /// inherited ones that are never called here.
            /// </summary>
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, int flags);
        }

        private static ITaskbarList3 _list;
        // The interface exists only on Windows; elsewhere even trying to create it can abort the runtime.
        private static bool _failed = Environment.OSVersion.Platform != PlatformID.Win32NT;

        private static ITaskbarList3 List()
        {
            // After one failure _failed stays set, so creation is not retried and every later call
            // gets null.
            if (_list != null || _failed) return _list;
            try
            {
                _list = (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
                // HrInit is called once, right after creation and before any progress call is
                // made.
                _list.HrInit();
            }
            catch { _list = null; _failed = true; }
            return _list;
        }

        /// <summary>Flags: 0 none, 1 indeterminate, 2 normal, 4 error, 8 paused.</summary>
        public static void State(IntPtr hwnd, int flags)
        {
            try { ITaskbarList3 l = List(); if (l != null) l.SetProgressState(hwnd, flags); } catch { }
        }

        public static void Value(IntPtr hwnd, int percent)
        {
            // The percent is clamped into 0–100 and reported out of 100, so 130 shows as 100 and
            // -5 as 0.
            try { ITaskbarList3 l = List(); if (l != null) l.SetProgressValue(hwnd, (ulong)Math.Max(0, Math.Min(100, percent)), 100); } catch { }
        }
    }

    /// <summary>Fonts sized in pixels, falling back to the interface face where a family is not installed.</summary>
    internal static class Fonts
    {
        private static string _face;

        private static string Face
        {
            get
            {
                // If Segoe UI is not installed, GDI+ substitutes another family and f.Name
                // differs, so the message-box font's family is used instead.
                if (_face == null)
                    using (Font f = new Font("Segoe UI", 12F))
                        _face = f.Name == "Segoe UI" ? f.Name : SystemFonts.MessageBoxFont.FontFamily.Name;
                return _face;
            }
        }

        public static Font Make(string family, float px, FontStyle style)
        {
            Font f = new Font(family, Math.Max(1F, px), style, GraphicsUnit.Pixel);
            // A substituted family reports another name, so a mismatch here means the family is
            // missing. Sizes below 1 are raised to 1px.
            if (string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase)) return f;
            f.Dispose();
            return new Font(Face, Math.Max(1F, px), style, GraphicsUnit.Pixel);
        }
    }
}
