/*
 * Opens the main window through AppHost and checks its layout by comparing the bounds of controls
 * fetched by field name, then checks that playing the intro over a minimized window still runs its
 * continuation. Each test disposes the form through a using block, and waits on window state or
 * callbacks with AppHost.Pump, giving a condition and a time limit in milliseconds.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace PacaScale.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowOpensWithItsPartsLaidOut()
        {
            using (MainForm f = AppHost.Open())
            {
                Control header = AppHost.Get<Control>(f, "_header"), footer = AppHost.Get<Control>(f, "_footer");
                // Both heights must be non-zero, so the parts have really been laid out, and the
                // header's bottom may touch but never overlap the footer's top.
                Assert.True(header.Height > 0 && footer.Height > 0 && header.Bottom <= footer.Top);
                PButton enhance = AppHost.Get<PButton>(f, "_btnEnhance");
                Assert.True(enhance.Visible);
                Assert.False(enhance.Enabled);
                Assert.Equal("Enhance Video", enhance.Text);
                // Header: the switch sits between the brand and the account, theme and about buttons.
                Control seg = AppHost.Get<Control>(f, "_seg"), account = AppHost.Get<Control>(f, "_btnAccount");
                Control theme = AppHost.Get<Control>(f, "_btnTheme"), about = AppHost.Get<Control>(f, "_btnAbout");
                // Each Right <= Left pair fixes left-to-right order without overlap; edges that
                // touch still pass.
                Assert.True(seg.Width > 0 && seg.Right <= account.Left && account.Right <= theme.Left && theme.Right <= about.Left);
                // Body: drop zone above the mode card on the left, the output card on the right.
                Control drop = AppHost.Get<Control>(f, "_drop"), mode = AppHost.Get<Control>(f, "_modeCard");
                Control set = AppHost.Get<Control>(f, "_setCard"), adv = AppHost.Get<Control>(f, "_advCard");
                // The strict drop.Right < set.Left requires a real gap between the left and right
                // columns.
                Assert.True(drop.Height > 0 && drop.Bottom <= mode.Top && drop.Right < set.Left && set.Bottom <= adv.Top);
                // The engine stand-in's device is listed and selected.
                MenuPicker gpu = AppHost.Get<MenuPicker>(f, "_cboGpu");
                Assert.StartsWith("0  —  ", gpu.SelectedText);
                Assert.True(AppHost.Get<bool>(f, "_gpuFound"));
            }
        }

        [Fact]
        public void IntroOverAMinimizedWindowGoesStraightOn()
        {
            using (MainForm f = AppHost.Open())
            {
                f.WindowState = FormWindowState.Minimized;
                // The minimize has to take effect before Play is called, so that the intro really
                // sees a minimized owner.
                Assert.True(AppHost.Pump(() => f.WindowState == FormWindowState.Minimized, 2000));
                bool after = false;
                // The test passes only if Play calls the continuation within two seconds, setting
                // after to true.
                IntroForm.Play(f, () => after = true);
                Assert.True(AppHost.Pump(() => after, 2000));
            }
        }
    }
}
