/*
 * Runs the program's self-test entry points and the setup program, then checks what they leave on
 * disk: a JSON report, two preview images scanned pixel by pixel, an audio probe report and the
 * files of a quiet install. Every path used is under Home.Folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using TelvoVex;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SelfTestReportsAllTwelveChecks()
        {
            string report = Path.Combine(Home.Folder, "self-test.json");
            SelfTest.Run(report);
            string json = File.ReadAllText(report);
            Assert.StartsWith("{\"ok\":true,", json);
            // Splitting on the quote-comma-quote between entries gives one piece per check, so
            // twelve pieces means twelve checks.
            Assert.Equal(12, json.Split(new[] { "\",\"" }, System.StringSplitOptions.None).Length);
        }

        /// <summary>
        /// Counts the pixels of a region that differ from the cleared background, only the grey
        /// ones (a shadow's, not the coloured sprites') when grey is set.
        /// </summary>
        static int Drawn(Bitmap image, Rectangle region, Color background, bool grey = false)
        {
            int count = 0;
            for (int y = region.Top; y < region.Bottom; y++)
                for (int x = region.Left; x < region.Right; x++)
                {
                    Color c = image.GetPixel(x, y);
                    // In grey mode a pixel counts only when R is within 12 of G and G within 12 of
                    // B; e.g. 120,118,125 counts, while 200,60,60 does not.
                    if (c.ToArgb() != background.ToArgb() && (!grey || Math.Abs(c.R - c.G) < 12 && Math.Abs(c.G - c.B) < 12)) count++;
                }
            return count;
        }

        [Fact]
        public void PreviewsDrawTheBushAndTheShadows()
        {
            string scene = Path.Combine(Home.Folder, "scene.png"), shadows = Path.Combine(Home.Folder, "shadow.png");
            SelfTest.ScenePreview(scene); SelfTest.ShadowPreview(shadows);
            using (Bitmap image = new Bitmap(scene))
            {
                // Four panels of 282 px make up the 1128 px width; each bush region starts at its
                // panel's left edge and runs 58 px down to the 208 px bottom.
                Assert.Equal(new Size(1128, 208), image.Size);
                // The bush stands in the 90 px left of each pet, where no sprite is drawn.
                for (int i = 0; i < 4; i++) Assert.True(Drawn(image, new Rectangle(282 * i, 58, 90, 150), Color.FromArgb(237, 234, 225)) > 500, "no bush in panel " + i);
            }
            using (Bitmap image = new Bitmap(shadows))
            {
                Assert.Equal(new Size(720, 250), image.Size);
                // Three poses of 240 px each; the bottom 50 rows under each pose must hold over
                // 300 grey pixels.
                for (int i = 0; i < 3; i++) Assert.True(Drawn(image, new Rectangle(i * 240, 200, 240, 50), Color.FromArgb(233, 230, 223), true) > 300, "no shadow under pose " + i);
            }
        }

        [Fact]
        public void AudioProbeCompletesThroughTheOutputDevice()
        {
            Home.Reset();
            string report = Path.Combine(Home.Folder, "audio.json");
            SelfTest.Audio(report);
            // The serializer writes the dictionary as Key and Value pairs.
            Assert.Contains("{\"Key\":\"result\",\"Value\":\"completed\"}", File.ReadAllText(report));
        }

        [Fact]
        public void QuietInstallExtractsThePetAndItsReadmes()
        {
            string folder = Path.Combine(Home.Folder, ".local/share/Programs/TelvoVex");
            // Removing an earlier install means the checks below can only pass if this run
            // extracted the files.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // The setup must exit within 60 s.
            using (var setup = Home.Start("ZalsariaSetup.exe", "--quiet")) Assert.True(setup.WaitForExit(60000));
            // Reading the assembly name confirms that the extracted exe is the pet's .NET
            // assembly, not just any file.
            Assert.Equal("TelvoVex", AssemblyName.GetAssemblyName(Path.Combine(folder, "TelvoVex.exe")).Name);
            Assert.True(File.Exists(Path.Combine(folder, "წამიკითხე.md")));
            Assert.Contains("placeholder", File.ReadAllText(Path.Combine(folder, "CREDITS.md")));
        }
    }
}
