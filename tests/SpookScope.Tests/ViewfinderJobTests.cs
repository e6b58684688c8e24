/*
 * Plays scripted sessions through Harness.Play and checks what each show command rendered.
 * Harness.Shows returns those outputs in script order, so shows[n] is the n-th show. Each script
 * is newline-separated commands such as camera, monster, crew, wait in seconds, look, record,
 * scroll, key, flip, drop and set. The assertions match label text and colour, box colours and
 * counts, and the lights each camera renders with.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace SpookScope.Tests
{
    /// <summary>
    /// Subject scanner, zoom stabilizer, night-shot light and viewfinder guides, played as
    /// scenarios.
    /// </summary>
    public class ViewfinderJobTests
    {
        /// <summary>
        /// Box colour expected while night-shot is on.
        /// </summary>
        private const string Emerald = "#52FA9EEB";

        [Fact]
        public void SubjectScannerBracketsAndSaturation()
        {
            // Used twice between the CLIPS 1/3 check and the check that expects MAXED 3/3.
            const string lookAwayAndBack = "wait 0.5\nlook 90 0\nwait 0.3\nlook 0 0\n";
            string[] shows = Harness.Shows(Harness.Play(
                "camera\nmonster Snatcho 0 1.6 10 30\nwait 0.3\nshow\nrecord\nwait 0.3\nshow\n" + lookAwayAndBack + lookAwayAndBack +
                "wait 0.5\nlook 90 0\nwait 0.3\nrecord\nlook 0 0\nwait 0.3\nshow\n" +
                "monster A -3 1.6 10 5\nmonster B 3 1.6 10 5\nmonster C 0 3.6 12 5\nmonster D 0 -0.4 12 5\nmonster Far 0 1.6 40 5\nwait 0.3\nshow\n" +
                "set SpookScope HUD Preset CompactBar\nwait 0.3\nshow\n"));

            Assert.Contains("label (855, 566, 210x32) #52E0FAF2 SNATCHO  [10m] | FRESH SUBJECT!", shows[0]);
            Assert.Contains("SNATCHO  [10m] | CLIPS 1/3 • RECORDING", shows[1]);
            Assert.Contains("#FF5C52EB SNATCHO  [10m] | MAXED 3/3 • PAN AWAY", shows[2]);
            // Exactly four subjects carry a bracket label ending in "m] |" here, and the monster
            // placed at 40 gets none.
            Assert.Equal(4, Regex.Matches(shows[3], @"m\] \|").Count);
            Assert.DoesNotContain("FAR", shows[3]);
            // The CompactBar preset draws no bracket labels at all.
            Assert.DoesNotContain("m] |", shows[4]);
        }

        [Fact]
        public void ScannerStatusLinesAndTheLowValueCrewmateRule()
        {
            string[] shows = Harness.Shows(Harness.Play(
                "camera\ncrew 0 1.6 8\nwait 0.3\nshow\nmonster Snatcho 0.5 1.6 8 30\nrecord\nwait 0.5\nrecord\nwait 0.3\nshow\n"));

            Assert.Contains("CREWMATE  [8m] | FRESH SUBJECT!", shows[0]);
            Assert.Contains("SNATCHO  [8m] | CLIPS 1/3 • IN FRAME", shows[1]);
            // Once a monster is in frame, the crewmate loses its label, so the crewmate is
            // bracketed only when nothing else is.
            Assert.DoesNotContain("CREWMATE", shows[1]);
        }

        [Fact]
        public void ZoomStabilizerEasesTheFieldOfView()
        {
            string[] shows = Harness.Shows(Harness.Play(
                "camera\nwait 0.1\nscroll 5\nwait 0.05\nshow\nwait 1\nshow\nset SpookScope Zoom Stabilizer off\nscroll -2\nwait 0.05\nshow\n"));

            // Sampled 0.05 s after the scroll, the field of view is still easing. The pattern
            // accepts 46.0 to 59.9 but not the settled 45.0.
            Assert.Matches(@"held camera: zoom 0\.50, fov (5\d|4[6-9])\.\d", shows[0]);
            // One second later it has settled at 45.0 for zoom 0.50.
            Assert.Contains("held camera: zoom 0.50, fov 45.0", shows[1]);
            Assert.Contains("OPTICAL 2.3x", shows[1]);
            // The game's own zoom: 70 narrowing to 30 at full zoom, at once.
            Assert.Contains("held camera: zoom 0.30, fov 58.0", shows[2]);
        }

        [Fact]
        public void NightShotLightsOnlyTheMainCamera()
        {
            string[] shows = Harness.Shows(Harness.Play(
                "camera\nwait 0.1\nkey N\nwait 0.1\nshow\nkey N\nwait 0.1\nshow\nkey N\nwait 0.1\ndrop\nwait 0.1\nshow\n" +
                "camera\nset SpookScope Night-Shot Viewfinder off\nwait 2.5\nkey N\nwait 0.1\nshow\n"));

            Assert.Contains("[NVG ON (N)]", shows[0]);
            Assert.Contains("boxes " + Emerald, shows[0]);
            Assert.Contains("render Main Camera: lights SpookScope_ViewfinderNightShot", shows[0]);
            // The night-shot light appears only on the main camera's render, never on the
            // VideoCamera lens.
            Assert.Contains("render VideoCamera lens: lights none", shows[0]);
            // A second N press turns it off again.
            Assert.Contains("NVG (N)", shows[1]);
            Assert.Contains("render Main Camera: lights none", shows[1]);
            // The third press turns it on, and dropping the camera leaves the main camera with no
            // light.
            Assert.Contains("render Main Camera: lights none", shows[2]);
            // With the Night-Shot Viewfinder setting off, pressing N adds neither the label nor
            // the light.
            Assert.DoesNotContain("NIGHT-SHOT: ON", shows[3]);
            Assert.Contains("render Main Camera: lights none", shows[3]);
        }

        [Fact]
        public void ViewfinderGuides()
        {
            string[] shows = Harness.Shows(Harness.Play(
                "camera\nwait 0.2\nshow\nflip\nwait 0.1\nshow\nset SpookScope HUD Preset ViewfinderOnly\nwait 0.1\nshow\nset SpookScope HUD Preset CompactBar\nwait 0.1\nshow\n"));

            Assert.Contains("label (163.2, 983.4, 520x22) #FFFFFFFF OPTICAL 1.0x  •  MAIN LENS  •  NVG (N)", shows[0]);
            // Corner brackets (8 bars) and the centre cross (2), then 8 thirds ticks.
            Assert.Contains("boxes #EBF7FF6B x10", shows[0]);
            Assert.Contains("boxes #E0F2FA21 x8", shows[0]);
            // Flip switches the readout to the selfie lens.
            Assert.Contains("SELFIE LENS", shows[1]);
            Assert.Contains("OPTICAL 1.0x", shows[2]);
            // ViewfinderOnly keeps the optical readout but drops the TAPE READY text.
            Assert.DoesNotContain("TAPE READY", shows[2]);
            // CompactBar hides the readout and the bracket and cross boxes.
            Assert.DoesNotContain("OPTICAL", shows[3]);
            Assert.DoesNotContain("#EBF7FF6B", shows[3]);
        }
    }
}
