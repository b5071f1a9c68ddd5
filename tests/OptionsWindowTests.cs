/*
 * Drives OptionsWindow through the text GUI stub. Start creates the window and then the launcher,
 * and returns the window's button. Draw runs one frame, optionally clicking the control whose
 * label starts with the given text, and returns the drawn lines. The tests cover saving that edits
 * lines in place and appends missing entries, saves refused for an outside edit or a repeated key,
 * tabs shown only for loaded mods, the older-version notice, and the launcher button's lifetime.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KerbalOverEngineering.Options;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public class OptionsWindowTests
    {
        /// <summary>
        /// The saved file is expected to use the platform's line endings.
        /// </summary>
        static readonly string NL = Environment.NewLine;

        /// <summary>The window as the game starts it, then the Space Center's launcher; returns the window's button.</summary>
        static ApplicationLauncherButton Start()
        {
            new GameObject("OptionsWindow").AddComponent<OptionsWindow>();
            return new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>().Buttons.Single();
        }

        /// <summary>One frame, with a click on the control whose label starts with the given text.</summary>
        static string[] Draw(string click = null)
        {
            // Clearing first leaves only this frame's lines. The stub then clicks only the first
            // control that matches.
            GUI.Drawn.Clear();
            GUI.Click = click;
            Frame.Run();
            return GUI.Drawn.ToArray();
        }

        [Fact]
        public void SaveRewritesTheToggledLineAndAppendsWhatTheFileLacks()
        {
            FreshGame.Run(ToggleAndSave);
        }

        static void ToggleAndSave()
        {
            var button = Start();
            // The file is edited before the window opens. ExhaustSync goes false, and the
            // PropellantGaugeLookup line is replaced by a comment and a key the catalog does not
            // know.
            string edited = File.ReadAllText(Settings.ConfigPath).Replace("ExhaustSync = true", "ExhaustSync = false")
                .Replace("PropellantGaugeLookup = true" + NL, "// kept" + NL + "Unknown = 1" + NL);
            File.WriteAllText(Settings.ConfigPath, edited);
            button.Click();
            // The file now says false for ExhaustSync, so its row is unchecked and marked Restart
            // required.
            Assert.Contains("[ ] ExhaustSync  ·  Restart required", Draw());
            Draw("DeltaVLookup");
            Draw("Save");
            Assert.Contains("Saved. Restart KSP for remaining changes.", Draw());
            // Only the toggled DeltaVLookup line changes, and the comment and the unknown key
            // stay. The absent PropellantGaugeLookup is appended as false under a new [Stock]
            // header, because a missing entry reads as off.
            Assert.Equal(edited.Replace("DeltaVLookup = true", "DeltaVLookup = false") + NL + "[Stock]" + NL + "PropellantGaugeLookup = false" + NL,
                File.ReadAllText(Settings.ConfigPath));
        }

        [Fact]
        public void SaveRefusesAnOutsideEditAndARepeatedKey()
        {
            FreshGame.Run(OutsideEdit);
            FreshGame.Run(RepeatedKey);
        }

        static void OutsideEdit()
        {
            Start().Click();
            Draw("DeltaVLookup");
            // The file is changed after the window has read it. The save is refused, and the file
            // stays exactly as the outside edit left it.
            File.AppendAllText(Settings.ConfigPath, "// edited" + NL);
            string before = File.ReadAllText(Settings.ConfigPath);
            Draw("Save");
            Assert.Contains("Could not save: Options.cfg changed outside this window; reopen it and try again.", Draw());
            Assert.Equal(before, File.ReadAllText(Settings.ConfigPath));
        }

        static void RepeatedKey()
        {
            var button = Start();
            // The key is repeated before the window opens, and the save names that key.
            File.AppendAllText(Settings.ConfigPath, "[Stock]" + NL + "ExhaustSync = true" + NL);
            button.Click();
            Draw("DeltaVLookup");
            Draw("Save");
            Assert.Contains("Could not save: Duplicate option: Stock.ExhaustSync", Draw());
        }

        [Fact]
        public void ATabShowsOnlyForALoadedMod()
        {
            FreshGame.Run(Tabs);
        }

        static void Tabs()
        {
            Start().Click();
            var tabs = Draw();
            Assert.Contains("[x] Stock", tabs);
            Assert.Contains("[ ] Rendering", tabs);
            // There is no KSPCommunityFixes tab until its assembly is loaded. The next frame shows
            // the tab, so tabs are worked out each time the window is drawn.
            Assert.DoesNotContain("[ ] KSPCommunityFixes", tabs);
            Assembly.Load("KSPCommunityFixes");
            Assert.Contains("[ ] KSPCommunityFixes", Draw());
        }

        [Theory]
        [InlineData("{\"VERSION\":{\"MAJOR\":1,\"MINOR\":40,\"PATCH\":2,\"BUILD\":0}}", true)]
        [InlineData("{\"VERSION\":\"1.40.2\"}", true)]
        [InlineData("{\"VERSION\":\"1.42\"}", false)]
        [InlineData("not a version file", false)]
        public void AnOlderModShowsItsNoticeOnItsTab(string versionFile, bool notice)
        {
            string log = FreshGame.RunWith(KspcfTab, "GameData/KSPCommunityFixes/KSPCommunityFixes.version", versionFile);
            const string text = "Installed version: 1.40.2. KOE optimizations were developed against version 1.41.1.";
            if (notice) Assert.Contains(text, log);
            else Assert.DoesNotContain("Installed version", log);
        }

        static void KspcfTab()
        {
            Assembly.Load("KSPCommunityFixes");
            Start().Click();
            Draw("KSPCommunityFixes");
            // The drawn lines are printed so that the test can search for them in the log that
            // RunWith returns.
            foreach (string line in Draw()) Console.WriteLine(line);
        }

        [Fact]
        public void TheLauncherButtonIsAddedOnceAndGoesWithTheLauncher()
        {
            FreshGame.Run(LauncherButton);
        }

        static void LauncherButton()
        {
            var launcher = new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
            new GameObject("OptionsWindow").AddComponent<OptionsWindow>();
            // Reaching the Ready event adds the button once.
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Assert.Single(launcher.Buttons);
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            UnityEngine.Object.DestroyImmediate(launcher.gameObject);
            // After the Destroyed event and the launcher's destruction, its list is empty. A new
            // launcher again gets exactly one button.
            Assert.Empty(launcher.Buttons);
            Assert.Single(new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>().Buttons);
        }
    }
}
