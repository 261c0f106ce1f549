using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PacaScale.Tests
{
    public class SettingsTests
    {
        private static void Pick(MenuPicker p, int index) { AppHost.Call(p, "Pick", index); }

        [Fact]
        public void ChoicesSurviveARestart()
        {
            using (MainForm f = AppHost.Open())
            {
                // Row 1 is Anime. Factor 1 is 3×, quality 0 is None and format 1 is MKV. The theme
                // click turns dark mode on, and AccDo opens the advanced section.
                AppHost.Get<ModeRow[]>(f, "_rows")[1].RaisePicked();
                Pick(AppHost.Get<MenuPicker>(f, "_cboFactor"), 1);
                Pick(AppHost.Get<MenuPicker>(f, "_cboQuality"), 0);
                Pick(AppHost.Get<MenuPicker>(f, "_cboFormat"), 1);
                AppHost.Get<PButton>(f, "_btnTheme").PerformClick();
                AppHost.Get<DisclosureRow>(f, "_advHead").AccDo();
                f.Close();
            }
            // Reopen must show every choice made before the close.
            using (MainForm f = AppHost.Reopen())
            {
                try
                {
                    Assert.Equal(Mode.Anime, AppHost.Get<Mode>(f, "_mode"));
                    Assert.Equal("3×", AppHost.Get<MenuPicker>(f, "_cboFactor").SelectedText);
                    Assert.Equal("None", AppHost.Get<MenuPicker>(f, "_cboQuality").SelectedText);
                    Assert.StartsWith("MKV", AppHost.Get<MenuPicker>(f, "_cboFormat").SelectedText);
                    Assert.True(UI.Dark);
                    Assert.True(AppHost.Get<bool>(f, "_advOpen"));
                    // Each mode keeps its own quality: Upscale is back on its default.
                    AppHost.Get<ModeRow[]>(f, "_rows")[0].RaisePicked();
                    Assert.Equal("Balanced", AppHost.Get<MenuPicker>(f, "_cboQuality").SelectedText);
                }
                finally { AppHost.Get<PButton>(f, "_btnTheme").PerformClick(); }
            }
        }

        [Fact]
        public void OutputSizeRules()
        {
            using (MainForm f = AppHost.Open())
            {
                MenuPicker factor = AppHost.Get<MenuPicker>(f, "_cboFactor");
                // Sets the input size and factor index, then returns the factor, the output size
                // and the filename suffix, for example "4:2560x1440_PacaScale4x".
                System.Func<int, int, int, string> at = (w, h, idx) =>
                {
                    AppHost.Set(f, "_inW", w); AppHost.Set(f, "_inH", h);
                    factor.SelectedIndex = idx;
                    object[] dims = { 0, 0 };
                    AppHost.Call(f, "OutputDims", dims);
                    return AppHost.Get<int>(f, "Factor") + ":" + dims[0] + "x" + dims[1] + AppHost.Call(f, "OutSuffix");
                };
                // Index 2 is 4×: 640×360 becomes 2560×1440.
                Assert.Equal("4:2560x1440_PacaScale4x", at(640, 360, 2));
                // 1080p from 300 lines: 3× gives 900, so 4× runs and the result is fitted to 1440×1080.
                Assert.Equal("4:1440x1080_PacaScale1080p", at(400, 300, 4));
                // 2160p from 360 lines needs 6×: capped at 4×, short of the target.
                Assert.Equal("4:2560x1440_PacaScale1440p", at(640, 360, 6));
                // Size unknown: the factor is guessed from the target alone.
                Assert.Equal("3:0x0_PacaScale1440p", at(0, 0, 5));

                // TargetNotAbove is true when the input already reaches the chosen target, and it
                // fills why with the message. A 1440p target for a 1080-line input is allowed.
                object[] why = { null };
                at(1920, 1080, 4);
                Assert.True((bool)AppHost.Call(f, "TargetNotAbove", why));
                Assert.Equal("This video is already 1920 × 1080, which is 1080p or larger.", why[0]);
                at(1920, 1080, 5);
                Assert.False((bool)AppHost.Call(f, "TargetNotAbove", why));

                // 4096×2160 at 2× (8192×4320) passes, but at 4× (16384×8640) it is too large.
                at(4096, 2160, 0);
                Assert.False((bool)AppHost.Call(f, "TooLarge", 8192, 4320));
                at(4096, 2160, 2);
                Assert.True((bool)AppHost.Call(f, "TooLarge", 16384, 8640));

                // In smooth mode the factor applies to frame rate, so the size stays 640×360.
                AppHost.Get<ModeRow[]>(f, "_rows")[2].RaisePicked();
                Assert.Equal("2:640x360_Smooth2x", at(640, 360, 0));
            }
        }

        [Fact]
        public void QueueRowsReorderAndRemove()
        {
            string a = AppHost.Media("qa.mp4", "-f lavfi -i testsrc=size=160x90:rate=10 -frames:v 2 -pix_fmt yuv420p");
            string b = AppHost.Media("qb.mp4", "-f lavfi -i testsrc=size=160x90:rate=10 -frames:v 2 -pix_fmt yuv420p");
            // Opening two files fills the queue and turns the button into "Enhance All". The first
            // row can't move up.
            using (MainForm f = AppHost.Open(a, b))
            {
                System.Collections.Generic.List<string> queue = AppHost.Get<System.Collections.Generic.List<string>>(f, "_queue");
                Control rows = AppHost.Get<Control>(f, "_queueInner");
                System.Func<string, PButton> button = name => rows.Controls.OfType<PButton>().Single(p => p.AccessibleName == name);
                Assert.Equal("Enhance All", AppHost.Get<PButton>(f, "_btnEnhance").Text);
                Assert.False(button("Move qa.mp4 up").Enabled);

                button("Move qb.mp4 up").PerformClick();
                Assert.Equal(new[] { b, a }, queue);
                button("Move qb.mp4 down").PerformClick();
                Assert.Equal(new[] { a, b }, queue);

                // Removing qa leaves one file. It leaves the queue and becomes the single input,
                // and the rows are cleared.
                button("Remove qa.mp4 from the queue").PerformClick();
                Assert.Empty(queue);
                Assert.Equal(b, AppHost.Get<TextBox>(f, "_txtInput").Text);
                Assert.Equal("Enhance Video", AppHost.Get<PButton>(f, "_btnEnhance").Text);
                Assert.Empty(rows.Controls);
            }
        }

        [Fact]
        public void AboutTogglesAreRemembered()
        {
            AppHost.FreshSettings();
            // With the Intro value gone, IntroOn defaults to true.
            Registry.CurrentUser.OpenSubKey(@"Software\Brivavio\PacaScale", true).DeleteValue("Intro");
            Assert.True((bool)AppHost.Call(typeof(MainForm), "IntroOn"));
            AppHost.Call(typeof(MainForm), "SetIntroOn", false);
            Assert.False((bool)AppHost.Call(typeof(MainForm), "IntroOn"));
            try
            {
                // Both switches are static and persisted, so the finally block turns them back on
                // for later tests.
                Sounds.On = false;
                FinaleForm.On = false;
                // Read back from the registry, not from this run's cache.
                AppHost.Set(typeof(Sounds), "_on", null);
                AppHost.Set(typeof(FinaleForm), "_on", null);
                Assert.False(Sounds.On);
                Assert.False(FinaleForm.On);
            }
            finally { Sounds.On = true; FinaleForm.On = true; }
        }
    }
}
