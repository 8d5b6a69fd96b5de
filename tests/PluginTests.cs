/*
 * Drives the plug-in end to end: each test writes a config file into its own temporary folder,
 * loads the plug-in through StandInGame, plays a one-stage run and shows the end-of-run report,
 * then works it with key presses and clicks sent through Host. ShowReport must run first in every
 * test, because it lays out the game and sets panel. Frames are stepped after every input so the
 * plug-in's per-frame code can react before the assertions read the scene, the status or the
 * output folder. Dispose resets Host and deletes the whole folder, so no state reaches the next
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2.UI;
using RunCard.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RunCard.Tests
{
    // The report-screen jobs, through the plug-in as the host example loads it and plays a run.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance gives each test its own folder, since xUnit builds one
        /// instance per test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "runcard-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string output;
        private GameEndReportPanelController panel;

        public PluginTests()
        {
            // Output lives inside folder, so the recursive delete in Dispose also removes any
            // saved cards.
            output = Path.Combine(folder, "cards");
        }

        public void Dispose()
        {
            Host.Reset();
            Directory.Delete(folder, true);
        }

        // Lays out the game with these lines in the config file, loads the plug-in, plays a
        // one-stage run and shows its report.
        private void ShowReport(string config = "", bool continueShown = true, bool noButton = false)
        {
            StandInGame.LayOut(folder);
            // The config is written after LayOut and before LoadPlugin, so the plug-in binds from
            // these values. OutputFolder is always this test's folder, and the extra lines are
            // appended under [General], for example "ImageScale = 1\n".
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"),
                "[General]\nOutputFolder = " + output + "\n" + config);
            StandInGame.LoadPlugin();
            var game = new StandInGame();
            game.PlayRun(1);
            panel = StandInGame.ShowReport(game.EndRun(), continueShown);
            // Clearing continueButton after the report appears but before any frame runs leaves
            // the plug-in nothing to clone.
            if (noButton) panel.continueButton = null;
            StandInGame.Frames(2);
        }

        /// <summary>
        /// The preview counts as open whenever an object named RunCardPreview exists.
        /// </summary>
        private static bool PreviewOpen => StandInGame.Find("RunCardPreview") != null;

        private static void Press(KeyCode key)
        {
            Host.Press(key);
            StandInGame.Frames(3);
        }

        // One of the plug-in's buttons, by its label.
        private static GameObject Button(string label)
        {
            // Takes the first text whose string equals the label and walks up to its Button. First
            // throws when nothing matches, so a missing button fails the test.
            return UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>()
                .Where(t => t.text == label).Select(t => t.GetComponentInParent<Button>()).First().gameObject;
        }

        private static void Click(string label)
        {
            Host.Click((RectTransform)Button(label).transform);
            StandInGame.Frames(4);
        }

        [Fact]
        public void LoadingBindsTheSixSettingsFromTheFileAndRegistersThemInTheOptionsMenu()
        {
            ShowReport("OpenKey = F5\nShowCredit = false\nImageScale = 3\n");

            var mod = ModSettingsManager.Mods[Plugin.Guid];
            Assert.Equal(new[] { "OpenKey", "CopyToClipboard", "ShowButton", "ShowCredit", "ImageScale", "OutputFolder" },
                mod.Options.Select(o => o.Entry.Definition.Key));
            Assert.IsType<StepSliderOption>(mod.Options[4]);
            // The file's values win over the defaults, and the range clamps the scale.
            Assert.Equal("F5", mod.Options[0].Entry.BoxedValue.ToString());
            Assert.Equal(false, mod.Options[3].Entry.BoxedValue);
            Assert.Equal(2f, mod.Options[4].Entry.BoxedValue);
            Assert.Equal(output, mod.Options[5].Entry.BoxedValue);
            Assert.Equal(256, mod.Icon.texture.width);
            string file = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));
            Assert.Contains("CopyToClipboard = True", file);
            Assert.Contains("ImageScale = 2", file);

            // The key read from the file is the one that opens the card.
            Press(KeyCode.F2);
            // F2 is the default key, so it no longer opens anything once the file sets F5.
            Assert.False(PreviewOpen);
            Press(KeyCode.F5);
            Assert.True(PreviewOpen);
        }

        [Fact]
        public void TheOpenButtonIsClonedBesideContinueAndOpensTheCard()
        {
            ShowReport();

            var button = Button("Open RunCard (F2)");
            Assert.Equal("RunCardButton", button.name);
            Assert.Same(panel.continueButton.transform.parent, button.transform.parent);
            // The clone carries no gamepad input events, and the original keeps its Continue
            // label.
            Assert.Empty(button.GetComponentsInChildren<HGGamepadInputEvent>(true));
            Assert.Equal("Continue", panel.continueButton.GetComponentsInChildren<TMPro.TMP_Text>()[0].text);
            // Left of Continue, by Continue's width and a gap.
            Assert.Equal(-336f, ((RectTransform)button.transform).anchoredPosition.x);

            Click("Open RunCard (F2)");
            Assert.True(PreviewOpen);
        }

        [Fact]
        public void WithContinueHiddenTheButtonGoesOnItsOwnOverlayAndOpensTheCard()
        {
            ShowReport(continueShown: false);

            var layer = StandInGame.Find("RunCardButtonLayer");
            // The layer's canvas sorts above the report's canvas, so the button is drawn on top of
            // the report.
            Assert.True(layer.GetComponent<Canvas>().sortingOrder > panel.GetComponentInParent<Canvas>().sortingOrder);
            Assert.Same(layer.transform, Button("Open RunCard (F2)").transform.parent);

            Click("Open RunCard (F2)");
            Assert.True(PreviewOpen);
            // Hidden while the preview is open, back once it closes.
            Assert.Null(StandInGame.Find("RunCardButtonLayer"));
            Press(KeyCode.Escape);
            Assert.NotNull(StandInGame.Find("RunCardButtonLayer"));
        }

        [Fact]
        public void WithNoButtonToCloneTheOnGuiButtonOpensTheCard()
        {
            ShowReport(noButton: true);
            // With nothing to clone, no RunCardButton object is ever made.
            Assert.Null(StandInGame.Find("RunCardButton"));

            // The fallback button sits 16 units in from the top-left corner; with nothing to
            // clone, the card cannot be previewed and is saved directly.
            Host.Click(new Vector2(100f, Screen.height - 30f));
            StandInGame.Frames(3);
            Assert.Single(Directory.GetFiles(output));
            Assert.False(PreviewOpen);
        }

        [Fact]
        public void OpenThenSaveWritesAPngOfTheScaledSizeIntoTheOutputFolder()
        {
            ShowReport("ImageScale = 1\n");

            Press(KeyCode.F2);
            Assert.True(PreviewOpen);
            // A second F2 while the preview is open saves the card.
            Press(KeyCode.F2);

            string file = Assert.Single(Directory.GetFiles(output));
            // The name holds the survivor, then an 8-digit and a 6-digit group of digits.
            Assert.Matches(@"^RunCard_Commando_\d{8}_\d{6}\.png$", Path.GetFileName(file));
            Assert.Equal("Saved: " + file, StandInGame.Status());
            var png = new Texture2D(2, 2);
            Assert.True(ImageConversion.LoadImage(png, File.ReadAllBytes(file)));
            // At scale 1 the card is 1200 by 675.
            Assert.Equal((1200, 675), (png.width, png.height));
            // Saved once: pressing again does not write a second file.
            Press(KeyCode.F2);
            Assert.Single(Directory.GetFiles(output));
        }

        [Fact]
        public void CloseEscapeAndLeavingTheReportEachFreeThePreview()
        {
            ShowReport();
            // Opens the preview, keeps the card texture, runs the given close, and checks that
            // both the preview and the texture are gone. Unity's overloaded == reports a destroyed
            // object as null, which is why the test uses card == null rather than Assert.Null.
            Action<Action> closes = close =>
            {
                Press(KeyCode.F2);
                var card = StandInGame.Find("Card").GetComponent<RawImage>().texture;
                Assert.True(card != null);
                close();
                Assert.False(PreviewOpen);
                Assert.True(card == null);
            };

            // All three closes run on the same report, so each one must leave it able to open the
            // preview again.
            closes(() => Click("Close"));
            closes(() => Press(KeyCode.Escape));
            closes(() =>
            {
                // Deactivating the panel stands for leaving the report.
                panel.gameObject.SetActive(false);
                StandInGame.Frames(1);
            });
        }

        [Fact]
        public void AFailedSaveIsReportedInTheStatusAndCanBeTriedAgain()
        {
            ShowReport();
            // A file where the folder should be makes the save fail.
            Directory.CreateDirectory(folder);
            // A plain file at the output path makes creating the folder fail.
            File.WriteAllText(output, "");

            Press(KeyCode.F2);
            Click("Save & copy");
            Assert.Equal("RunCard: saving failed (see log).", StandInGame.Status());

            File.Delete(output);
            Click("Save & copy");
            // StartsWith, because the saved name carries a timestamp.
            Assert.StartsWith("Saved: " + output, StandInGame.Status());
            // The retry writes exactly one file, and the failed attempt leaves nothing behind.
            Assert.Single(Directory.GetFiles(output));
        }
    }
}
