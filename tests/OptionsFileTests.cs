/*
 * Checks the Options.cfg life cycle. On first start the file is generated, and every feature is
 * logged with its state and, when off, its reason. On a later start the player's edits are read
 * back. A wrong schema version or a repeated key leaves the affected features off.
 */
using System.IO;
using KerbalOverEngineering.Options;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public class OptionsFileTests
    {
        [Fact]
        public void FirstStartGeneratesTheFileAndLogsEveryFeature()
        {
            string log = FreshGame.Run(FirstStart);
            Assert.Contains("[KOE Options] Generated ", log);
            // Every catalog key must appear in the log with its state, even the features whose
            // mods are absent.
            foreach (var feature in Catalog.Features) Assert.Contains("[KOE Options] " + feature.Key + "=", log);
            Assert.Contains("[KOE Options] FAR.HitSortBuffers=False; FerramAerospaceResearch is missing", log);
        }

        static void FirstStart()
        {
            Assert.True(Settings.Enabled("Stock.ExhaustSync"));
            string text = FreshGame.ConfigText;
            // Each feature must appear inside its own [Group] section, with no other section
            // header before it. The Requires line gives the requirement, followed by "; parent"
            // when there is one. At most one further comment line, such as Unavailable or Default
            // off, comes before the name = value line.
            foreach (var feature in Catalog.Features)
                Assert.Matches(@"\[" + feature.Group + @"\][^\[]*// Requires: " + feature.Requirement + (feature.Parent == null ? "" : "; " + feature.Parent)
                    + @"\r?\n(// .*\r?\n)?" + feature.Name + " = ", text);
            Assert.Matches(@"// Requires: Harmony\r?\nExhaustSync = true", text);
            Assert.Matches(@"// Unavailable: FerramAerospaceResearch is missing\r?\nHitSortBuffers = false", text);
            // In this test run Windows x64 is not available, so the feature gets both a Requires
            // line and an Unavailable line and is written as false.
            Assert.Matches(@"// Requires: D3D11\r?\n// Unavailable: Windows x64 required\r?\nInstancedPointLights = false", text);
            // PqsPatchStateMemo is held back because the 0Harmony version is unverified, while
            // ExhaustSync above still needs only Harmony and is on.
            Assert.Matches(@"// Unavailable: 0Harmony version is unverified\r?\nPqsPatchStateMemo = false", text);
        }

        [Fact]
        public void LaterStartReadsThePlayersEdits()
        {
            string root = FreshGame.NewFolder();
            try
            {
                FreshGame.Run(FirstStart, root);
                string path = Path.Combine(root, "GameData/KerbalOverEngineering/Options.cfg");
                // Turning off the parent PropellantMessageCache must also turn off
                // PropellantArgumentReuse, which the file still sets true.
                File.WriteAllText(path, File.ReadAllText(path).Replace("ExhaustSync = true", "ExhaustSync = false")
                    .Replace("PropellantMessageCache = true", "PropellantMessageCache = false"));
                string log = FreshGame.Run(LaterStart, root);
                Assert.Contains("[KOE Options] Read ", log);
                Assert.Contains("[KOE Options] Stock.ExhaustSync=False; Disabled or missing in config", log);
                Assert.Contains("[KOE Options] Stock.PropellantArgumentReuse=False; Requires Stock.PropellantMessageCache", log);
            }
            finally { Directory.Delete(root, true); }
        }

        static void LaterStart()
        {
            Assert.False(Settings.Enabled("Stock.ExhaustSync"));
            // DeltaVLookup was not edited, so it keeps the true value that was generated on first
            // start.
            Assert.True(Settings.Enabled("Stock.DeltaVLookup"));
        }

        [Theory]
        [InlineData("schemaVersion = 2\n[Stock]\nExhaustSync = true\n", "Stock.ExhaustSync", null)]
        [InlineData("schemaVersion = 1\n[Stock]\nExhaustSync = true\nDeltaVLookup = true\nDeltaVLookup = true\n", "Stock.DeltaVLookup", "Stock.ExhaustSync")]
        public void AnEntryOfUnknownMeaningLeavesItsFeaturesOff(string file, string off, string on)
        {
            string log = FreshGame.RunWith(Start, FreshGame.Options, file);
            Assert.Contains("[KOE Options] " + off + "=False; Disabled or missing in config", log);
            if (on != null) Assert.Contains("[KOE Options] " + on + "=True", log);
        }

        static void Start()
        {
            // One query is enough to load the file and write every feature's log line.
            Settings.Enabled("Stock.ExhaustSync");
        }
    }
}
