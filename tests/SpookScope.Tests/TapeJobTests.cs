/*
 * Plays whole scenarios through Harness and checks the tape card, crew cards, live comments and
 * dropped-camera beacon in the printed frames. Scripts place things with monster, crew and room,
 * move the player with pos, and advance time with wait. Each show prints the labels drawn in the
 * last repaint with their rect and colour.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace SpookScope.Tests
{
    /// <summary>
    /// Tape telemetry, crew telemetry, live comments and dropped-camera beacons, played as
    /// scenarios.
    /// </summary>
    public class TapeJobTests
    {
        /// <summary>
        /// Puts Snatcho at x 0, y 1.6, z 10.
        /// </summary>
        private const string Monster = "monster Snatcho 0 1.6 10 30\n";

        /// <summary>
        /// Takes the first views figure in a show and multiplies a K value by 1000, so 1.50K VIEWS
        /// gives 1500; an M value would not match the pattern.
        /// </summary>
        private static int Views(string show)
        {
            Match views = Regex.Match(show, @"([\d.]+)(K?) VIEWS");
            return (int)(float.Parse(views.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * (views.Groups[2].Value == "K" ? 1000 : 1));
        }

        [Fact]
        public void TelemetryCardFollowsTheTape()
        {
            // room 1 0 1000 gives day 1, no views and a quota of 1000 that filming can meet. The
            // three record commands start, stop and restart the tape.
            string[] shows = Harness.Shows(Harness.Play(
                "room 1 0 1000\ncamera\nwait 0.2\nshow\n" + Monster + "record\nwait 1\nshow\nwait 2\nshow\nrecord\nwait 0.5\nrecord\nwait 0.2\nshow\n" +
                "set SpookScope HUD Preset CompactBar\nwait 0.2\nshow\n"));

            Assert.Contains("STBY • TAPE READY", shows[0]);
            Assert.Contains("FILM: 90s (100%)", shows[0]);
            Assert.Contains("REC • LIVE TAPE", shows[1]);
            // One second of the 90 s of film shows 99%.
            Assert.Matches(@"FILM: 90s \(99%\)   •   PACE: \+\d+/s   •   DAY 1", shows[1]);
            Assert.DoesNotContain("[MET!]", shows[1]);
            Assert.True(Views(shows[2]) > Views(shows[1]));
            Assert.Contains("[MET!]", shows[2]);
            Assert.Matches(@"GRADE [SABCD]", shows[2]);
            Assert.True(Views(shows[3]) >= Views(shows[2]));
            Assert.Contains("REC • LIVE TAPE", shows[4]);
            Assert.DoesNotContain("QUOTA", shows[4]);
        }

        [Fact]
        public void QuotaContextComesFromRoomStatsElseFromTheDay()
        {
            string[] shows = Harness.Shows(Harness.Play("camera\nwait 0.2\nshow\nroom 4 1200 4000\nwait 0.2\nshow\n"));

            // With no room stats the card uses the day's values: 0 of 1000 on day 1.
            Assert.Contains("QUOTA: 0 / 1.00K (0%)", shows[0]);
            Assert.Contains("DAY 1", shows[0]);
            Assert.Contains("QUOTA: 1.20K / 4.00K (30%)", shows[1]);
            Assert.Contains("DAY 4", shows[1]);
        }

        [Fact]
        public void CrewTelemetryWithin18Metres()
        {
            // Crew cards show within 18 m, so 8 m shows one and 20 m does not; a crew card takes
            // the quota line's place.
            string near = Harness.Play("crew 0 1.6 8 rec\nwait 0.5\nshow\n");
            string far = Harness.Play("crew 0 1.6 20 rec\nwait 0.5\nshow\n");
            string off = Harness.Play("set SpookScope Crew Telemetry off\ncrew 0 1.6 8 rec\nwait 0.5\nshow\n");

            Assert.Contains("REC • CREW CAM", near);
            Assert.DoesNotContain("QUOTA", near);
            Assert.DoesNotContain("CREW CAM", far);
            Assert.DoesNotContain("CREW CAM", off);
        }

        [Fact]
        public void LiveCommentsOnWhatIsFilmed()
        {
            string[] shows = Harness.Shows(Harness.Play("camera\n" + Monster + "record\nwait 0.5\nshow\nwait 9.2\nshow\nwait 4.5\nshow\n"));
            string off = Harness.Play("set SpookScope Live Comments off\ncamera\n" + Monster + "record\nwait 1\nshow\n");

            // The header line of the first comment sits at a fixed rect and holds a handle, the
            // time 00:00 and a like count.
            Assert.Matches(@"label \(1625, 158, 268x16\) #\w+ \S+  @\w+  •  00:00  •  ♥ \d+", shows[0]);
            Assert.Contains("is that a snatcho?? RUN", shows[0]);
            // Faded out after 9.5 s, and the same subject waits 14 s to comment again.
            Assert.DoesNotContain("snatcho", shows[1]);
            Assert.Contains("is that a snatcho?? RUN", shows[2]);
            Assert.DoesNotContain("snatcho", off);
        }

        [Fact]
        public void CommentsComeAtMostEvery2Point2Seconds()
        {
            // Wallo appears one second after Snatcho's comment. The first show comes under 2.2 s
            // after that comment, so Wallo's comment first appears in the second show.
            string[] shows = Harness.Shows(Harness.Play("camera\n" + Monster + "record\nwait 1\nmonster Wallo 2 1.6 10 50\nwait 1\nshow\nwait 0.5\nshow\n"));

            Assert.DoesNotContain("wallo", shows[0]);
            Assert.Contains("is that a wallo?? RUN", shows[1]);
            Assert.Contains("is that a snatcho?? RUN", shows[1]);
        }

        [Fact]
        public void DroppedCameraBeacon()
        {
            // drop leaves the camera where it is and pos moves the player. At 10 m the beacon
            // shows distance and views, at 2 m it is hidden, and behind to the left it sits on the
            // left edge. surface on hides it, and with a crewmate placed there is still only one
            // beacon.
            string[] shows = Harness.Shows(Harness.Play(
                "camera\n" + Monster + "record\nwait 1\ndrop\npos 0 1.6 -10\nwait 1\nshow\npos 0 1.6 -2\nwait 0.1\nshow\n" +
                "pos 10 1.6 1\nwait 0.1\nshow\nsurface on\nwait 0.1\nshow\nsurface off\ncrew 0 1.6 -20\nwait 0.1\nshow\n"));

            Assert.Matches(@"CAM DROPPED • 10m • [\d.]+K? VIEWS", shows[0]);
            Assert.DoesNotContain("CAM DROPPED", shows[1]);
            // Behind and to the left: on the left edge.
            Assert.Contains("label (12, ", shows[2]);
            Assert.Contains("CAM DROPPED • 10m", shows[2]);
            Assert.DoesNotContain("CAM DROPPED", shows[3]);
            Assert.Single(Regex.Matches(shows[4], "CAM DROPPED"));
        }
    }
}
