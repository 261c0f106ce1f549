using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PacaScale.Tests
{
    /// <summary>
    /// The enhance jobs, run through MainForm with the engine stand-in. Each starts behind the
    /// licence check, the way StartOrCancel goes on once BeginUse has allowed the job.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// A synthetic 320×180 clip at 10 fps with 10 frames. The size and rate checks below rely
        /// on these numbers.
        /// </summary>
        private const string Clip = "-f lavfi -i testsrc=size=320x180:rate=10 -frames:v 10 -pix_fmt yuv420p";

        /// <summary>
        /// Chooses an entry through the picker's own Pick method, called by name.
        /// </summary>
        private static void Pick(MenuPicker p, int index) { AppHost.Call(p, "Pick", index); }

        /// <summary>Picks the input as the app's Browse does and returns the output path it proposes.</summary>
        private static string Input(MainForm f, string path)
        {
            AppHost.Call(f, "SetInput", path);
            return AppHost.Get<PathField>(f, "_txtOutput").Text;
        }

        [Fact]
        public void EnhanceVideoDoublesTheSizeAndKeepsTheSound()
        {
            // FLAC can't go in an MP4: the engine leaves it out and the app adds it back as AAC.
            string src = AppHost.Media("flac.mkv", "-f lavfi -i testsrc=size=320x180:rate=10 -f lavfi -i sine=sample_rate=44100 -t 1 -pix_fmt yuv420p -c:a flac");
            using (MainForm f = AppHost.Open())
            {
                // The proposed output sits next to the input and keeps its name, with the mode
                // suffix and the format's extension added.
                string mp4 = Input(f, src);
                Assert.Equal(Path.Combine(AppHost.Temp, "flac_PacaScale2x.mp4"), mp4);
                AppHost.Enhance(f, src, mp4);
                // 320×180 at 2× gives 640×360.
                Assert.Equal("640,360", AppHost.Probe(mp4, "width,height"));
                Assert.Equal("aac", AppHost.Probe(mp4, "codec_name", "a:0"));
                Assert.StartsWith("Done — your video is ready.", AppHost.Stage(f));
                Assert.Equal(100, AppHost.Get<SlimBar>(f, "_bar").Value);
                Assert.True(AppHost.Get<Control>(f, "_donePanel").Visible);

                // Format index 1 is MKV. Changing it rewrites the output extension, and MKV keeps
                // the FLAC track as it is.
                Pick(AppHost.Get<MenuPicker>(f, "_cboFormat"), 1);
                string mkv = AppHost.Get<PathField>(f, "_txtOutput").Text;
                Assert.EndsWith("flac_PacaScale2x.mkv", mkv);
                AppHost.Enhance(f, src, mkv);
                Assert.Equal("640,360", AppHost.Probe(mkv, "width,height"));
                Assert.Equal("flac", AppHost.Probe(mkv, "codec_name", "a:0"));
            }
        }

        [Fact]
        public void EnhanceImageWritesPngOrJpg()
        {
            string src = AppHost.Media("still.png", "-f lavfi -i testsrc=size=160x120 -frames:v 1");
            using (MainForm f = AppHost.Open())
            {
                string png = Input(f, src);
                Assert.EndsWith("still_PacaScale2x.png", png);
                AppHost.Enhance(f, src, png);
                // 160×120 at 2× gives 320×240. ffprobe reports JPEG output as mjpeg.
                Assert.Equal("png,320,240", AppHost.Probe(png, "codec_name,width,height"));
                Assert.StartsWith("Done — your image is ready.", AppHost.Stage(f));

                Pick(AppHost.Get<MenuPicker>(f, "_cboFormat"), 2);
                string jpg = AppHost.Get<PathField>(f, "_txtOutput").Text;
                Assert.EndsWith("still_PacaScale2x.jpg", jpg);
                AppHost.Enhance(f, src, jpg);
                Assert.Equal("mjpeg,320,240", AppHost.Probe(jpg, "codec_name,width,height"));
            }
        }

        [Fact]
        public void SmoothMotionDoublesTheFrameRate()
        {
            string src = AppHost.Media("smooth.mp4", Clip);
            using (MainForm f = AppHost.Open())
            {
                // Row 2 is the smooth-motion mode. It keeps the size and doubles the rate, so 10
                // fps becomes 20/1, and it uses its own Smooth2x suffix.
                AppHost.Get<ModeRow[]>(f, "_rows")[2].RaisePicked();
                string outp = Input(f, src);
                Assert.EndsWith("smooth_Smooth2x.mp4", outp);
                AppHost.Enhance(f, src, outp);
                Assert.Equal("320,180,20/1", AppHost.Probe(outp, "width,height,r_frame_rate"));
            }
        }

        [Fact]
        public void TargetSizeRunsAtTheFactorThenResizes()
        {
            // 400×300 to 720p: the engine runs at 3× (1200×900), then the result is fitted to 960×720.
            string src = AppHost.Media("target.mp4", "-f lavfi -i testsrc=size=400x300:rate=10 -frames:v 5 -pix_fmt yuv420p");
            using (MainForm f = AppHost.Open())
            {
                AppHost.Call(f, "SetInput", src);
                // Factor index 3 is the 720p target. 720 divided by 300 lines is 2.4, which runs
                // at 3×, as the "-s 3" in the log shows.
                Pick(AppHost.Get<MenuPicker>(f, "_cboFactor"), 3);
                string outp = AppHost.Get<PathField>(f, "_txtOutput").Text;
                Assert.EndsWith("target_PacaScale720p.mp4", outp);
                AppHost.Enhance(f, src, outp);
                Assert.Contains("-s 3", AppHost.Get<TextBox>(f, "_txtLog").Text);
                Assert.Equal("960,720", AppHost.Probe(outp, "width,height"));
            }
        }

        [Fact]
        public void PreviewShowsTheOriginalAndEnhancedPatches()
        {
            string src = AppHost.Media("preview.mp4", Clip);
            using (MainForm f = AppHost.Open())
            {
                AppHost.Call(f, "SetInput", src);
                Size before = Size.Empty, after = Size.Empty;
                // The dialog is modal: a timer in its message loop reads it and closes it.
                using (Timer t = new Timer { Interval = 50 })
                {
                    t.Tick += delegate
                    {
                        foreach (Form o in Application.OpenForms)
                        {
                            PreviewDialog d = o as PreviewDialog;
                            if (d == null) continue;
                            before = AppHost.Get<Bitmap>(d, "_before").Size;
                            after = AppHost.Get<Bitmap>(d, "_after").Size;
                            d.Close();
                            t.Stop();
                            return;
                        }
                    };
                    t.Start();
                    // First waits up to 60 s for the preview to finish, then up to 5 s for the
                    // timer to have read both bitmaps.
                    AppHost.Call(f, "StartPreview");
                    Assert.True(AppHost.Pump(() => !AppHost.Get<bool>(f, "_previewing"), 60000));
                    AppHost.Pump(() => after != Size.Empty, 5000);
                }
                // The original patch keeps the source size, and the enhanced one is twice that.
                Assert.Equal(new Size(320, 180), before);
                Assert.Equal(new Size(640, 360), after);
            }
        }

        [Fact]
        public void CancelEndsTheEngineAndRemovesThePartialOutput()
        {
            // 500 frames at 25 fps is 20 s of video, so the job is still running when the cancel
            // comes.
            string src = AppHost.Media("long.mp4", "-f lavfi -i testsrc=size=640x360:rate=25 -frames:v 500 -pix_fmt yuv420p");
            using (MainForm f = AppHost.Open())
            {
                string outp = Input(f, src);
                // Sets the paths LaunchEnhance works from and starts it directly. AppHost.Enhance
                // would only return once the job had ended.
                AppHost.Set(f, "_inPath", src);
                AppHost.Set(f, "_outPath", outp);
                AppHost.Call(f, "LaunchEnhance");
                // Cancels in the first 800 ms are ignored, so it waits for the engine's progress.
                Assert.True(AppHost.Pump(() => AppHost.Get<bool>(f, "_sawProgress") && File.Exists(outp), 30000));
                // 900 ms carries the cancel past the 800 ms window.
                AppHost.Pump(() => false, 900);
                AppHost.Call(f, "RequestCancel");
                Assert.True(AppHost.Pump(() => !AppHost.Get<bool>(f, "_running"), 30000));
                Assert.True(AppHost.Get<System.Diagnostics.Process>(f, "_proc").HasExited);
                Assert.Equal("Cancelled.", AppHost.Stage(f));
                Assert.False(File.Exists(outp));
            }
        }

        [Fact]
        public void UnreadableInputSaysSo()
        {
            string src = Path.Combine(AppHost.Temp, "notes.mp4");
            // A text file under a video name. The engine can't read it, so the done panel stays
            // hidden.
            File.WriteAllText(src, "not a video");
            using (MainForm f = AppHost.Open())
            {
                string outp = Input(f, src);
                AppHost.Enhance(f, src, outp);
                Assert.Equal("Couldn't read this video.", AppHost.Stage(f));
                Assert.False(AppHost.Get<Control>(f, "_donePanel").Visible);
            }
        }
    }
}
