/*
 * Checks how Settings.Enabled turns the options file and compatibility reasons into on or off. A
 * feature is on only when the file sets it true and no reason holds it back. Keys that are false,
 * absent or unknown are off. A held-back feature's reason is logged once, however often it is
 * queried. An options file that cannot be loaded turns every feature off and logs that once.
 */
using System.IO;
using System.Text.RegularExpressions;
using KerbalOverEngineering.Options;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public class FeatureGateTests
    {
        [Fact]
        public void OnInTheFileIsOnAndOffOrMissingIsOff()
        {
            FreshGame.RunWith(OnOffMissing, FreshGame.Options, "schemaVersion = 1\n[Stock]\nExhaustSync = true\nDeltaVLookup = false\n");
        }

        static void OnOffMissing()
        {
            Assert.True(Settings.Enabled("Stock.ExhaustSync"));
            Assert.False(Settings.Enabled("Stock.DeltaVLookup"));
            // CraftLinkIndex is on by default in the catalog but absent from this existing file,
            // so it is off; defaults apply only when a file is generated.
            Assert.False(Settings.Enabled("Stock.CraftLinkIndex"));
            Assert.False(Settings.Enabled("Stock.Unknown"));
        }

        [Fact]
        public void ACompatibilityReasonTurnsAnEnabledFeatureOffAndIsLoggedOnce()
        {
            // The file asks for DdsPrefetch while the KSPCF settings enable its fast loader, so
            // the compatibility reason must win.
            string log = FreshGame.RunWith(HeldBackByKspcf, FreshGame.Options, "schemaVersion = 1\n[Stock]\nDdsPrefetch = true\n", FreshGame.KspcfSettings, "KSPCFFastLoader = true\n");
            Assert.Single(Regex.Matches(log, "Stock.DdsPrefetch disabled: KSPCF fast loader replaces the stock loader"));
        }

        static void HeldBackByKspcf()
        {
            new GameObject("KSPCFFastLoader").AddComponent<KSPCommunityFixes.Performance.KSPCFFastLoader>();
            Assert.False(Settings.Enabled("Stock.DdsPrefetch"));
            // The repeated query shows that the held-back message is not logged again.
            Assert.False(Settings.Enabled("Stock.DdsPrefetch"));
        }

        [Fact]
        public void AnOptionsFileThatCannotBeLoadedTurnsEveryFeatureOffForGood()
        {
            string root = FreshGame.NewFolder();
            try
            {
                // A directory at the options file's path makes the file impossible to read or
                // create.
                Directory.CreateDirectory(Path.Combine(root, "GameData/KerbalOverEngineering/Options.cfg"));
                string log = FreshGame.Run(Unloadable, root);
                Assert.Single(Regex.Matches(log, "Cannot load config; fixes disabled"));
            }
            finally { Directory.Delete(root, true); }
        }

        static void Unloadable()
        {
            Assert.False(Settings.Enabled("Stock.ExhaustSync"));
            Assert.False(Settings.Enabled("Stock.DeltaVLookup"));
        }
    }
}
