/*
 * Checks the mod end to end through Harness by feeding newline-separated command scripts to a run
 * and matching its printed text. Boot and Play use the BepInEx run. RunChild starts a separate run
 * under the named host, optionally with config file text, and returns its output and directory.
 * Harness.Shows cuts the output into one piece per show command, each running on to the next show.
 * So a piece can also hold lines printed after that show, such as settings output.
 */
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace SpookScope.Tests
{
    /// <summary>
    /// Loading under each host, the config file, the settings menu, hotkeys and the pause menu.
    /// </summary>
    public class HostJobTests
    {
        /// <summary>
        /// Both hosts must print this exactly once, so loading the mod twice fails the Single
        /// asserts.
        /// </summary>
        private const string InitLine = "[SpookScope] SpookScope v1.0.1 initialized (VanillaCompatible=true).";

        [Fact]
        public void LoadsUnderBepInEx()
        {
            Assert.Single(Regex.Matches(Harness.Boot, Regex.Escape(InitLine)));
            // Exactly one postfix each on VideoCamera.Update and GameHandler.Initialize; a second
            // patch pass would make these lists longer.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(VideoCamera), "Update")).Postfixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(GameHandler), "Initialize")).Postfixes);

            string config = File.ReadAllText(Harness.ConfigPath());
            // Counts lines of the form "Name = ", one per setting, all written with defaults on
            // first start.
            Assert.Equal(16, Regex.Matches(config, "^\\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("Preset = Director", config);
            // The newline makes sure the value is exactly 1 and not, say, 1.5.
            Assert.Contains("HudScale = 1\n", config);
            Assert.Contains("NightShotKey = N", config);

            string output = Harness.Play("settings");
            Assert.Contains("SpookScope HUD Preset = Director", output);
            Assert.Contains("SpookScope Night-Shot Key = N", output);
        }

        [Fact]
        public void LoadsUnderTheGamesLoaderWithDefaultsAndNoPatches()
        {
            (string output, string dir) = Harness.RunChild("vanilla", "settings\ncrew 3 1.6 5\nwait 0.1\ncamera\nmonster Snatcho 0 1.6 10 30\nrecord\nwait 3\nshow\n");

            Assert.Single(Regex.Matches(output, Regex.Escape(InitLine)));
            Assert.Contains("SpookScope HUD Scale = 1 (0.7-1.5)", output);
            // The crewmate's camera, found first, does not hide the camera taken after it.
            Assert.Contains("REC • LIVE TAPE", output);
            // No PushFrame postfix, so no comments.
            Assert.DoesNotContain("@", output);
            // The game's own loader leaves no BepInEx folder in the run directory.
            Assert.False(Directory.Exists(Path.Combine(dir, "BepInEx")));
        }

        [Fact]
        public void ConfigFileEditedBeforeTheStartTakesEffect()
        {
            // Only some keys are given, and NightShotIntensity holds text that is not a number;
            // the test expects a warning and the key written back as 1, while the given preset,
            // scale and hide key still apply.
            string config = "[HUD]\nPreset = CompactBar\nHudScale = 1.2\n[Camera]\nNightShotIntensity = bright\n[Hotkeys]\nToggleHudKey = F9\n";
            (string output, string dir) = Harness.RunChild("bepinex", "camera\nwait 0.5\nshow\nkey F9\nwait 0.1\nshow\n", config);
            string[] shows = Harness.Shows(output);

            Assert.Contains("[Warning:BepInEx] Config value of setting \"Camera.NightShotIntensity\" could not be parsed", output);
            Assert.Contains("STBY • TAPE READY", shows[0]);
            Assert.DoesNotContain("QUOTA", shows[0]);
            // At scale 1.2 the compact card starts at 1920 - 1.2 * (256 + 22).
            Assert.Contains("label (1616.8, 33.6, 202.2x21.6) #FFFFFFFF STBY • TAPE READY", shows[0]);
            // F9, the hide key from the file, hides the card and leaves only the toast.
            Assert.Contains("HUD: HIDDEN", shows[1]);
            Assert.DoesNotContain("STBY", shows[1]);
            Assert.Contains("NightShotIntensity = 1\n", File.ReadAllText(Harness.ConfigPath(dir)));
        }

        [Fact]
        public void SettingsMenuChangesTakeEffectAndAreSaved()
        {
            // Scale 9 is clamped to the top of the 0.7-1.5 range, and the unknown setting prints
            // an error without stopping the script.
            string output = Harness.Play("camera\nset SpookScope HUD Preset CompactBar\nset SpookScope HUD Scale 9\nset SpookScope Warp Drive on\nwait 0.2\nshow\nsettings\n");
            string config = File.ReadAllText(Harness.ConfigPath());

            Assert.Contains("error: no setting named SpookScope Warp Drive", output);
            Assert.Contains("SpookScope HUD Scale = 1.5 (0.7-1.5)", output);
            Assert.Contains("STBY • TAPE READY", Harness.Shows(output)[0]);
            Assert.DoesNotContain("QUOTA", Harness.Shows(output)[0]);
            Assert.Contains("Preset = CompactBar", config);
            Assert.Contains("HudScale = 1.5", config);
        }

        [Fact]
        public void HotkeysToggleHideCycleAndNightShot()
        {
            string output = Harness.Play(
                "camera\nwait 0.1\nkey F7\nwait 0.1\nshow\nkey F7\nwait 0.1\nkey F8\nwait 0.1\nshow\nsettings\nkey N\nwait 0.1\nshow\n" +
                "input off\nkey F8\nwait 0.1\nshow\ninput on\nset SpookScope Cycle Preset Key None\nkey F8\nwait 0.1\nshow\n");
            string[] shows = Harness.Shows(output);

            // F7 hides and F8 cycles. With input off, F8 is ignored, so shows[3] still holds the
            // night-shot toast. Once the cycle key is None, F8 gives no preset toast at all.
            Assert.Contains("HUD: HIDDEN", shows[0]);
            Assert.DoesNotContain("TAPE READY", shows[0]);
            Assert.Contains("HUD PRESET: COMPACTBAR", shows[1]);
            Assert.Contains("SpookScope HUD Preset = CompactBar", shows[1]);
            Assert.Contains("NIGHT-SHOT: ON", shows[2]);
            Assert.Contains("NIGHT-SHOT: ON", shows[3]);
            Assert.DoesNotContain("HUD PRESET", shows[4]);
        }

        [Fact]
        public void PauseMenuHidesTheHud()
        {
            // While the pause menu is open not one label is drawn; after it closes the standby
            // card returns.
            string[] shows = Harness.Shows(Harness.Play("camera\nmenu on\nwait 0.2\nshow\nmenu off\nwait 0.2\nshow\n"));

            Assert.DoesNotContain("label", shows[0]);
            Assert.Contains("STBY • TAPE READY", shows[1]);
        }
    }
}
