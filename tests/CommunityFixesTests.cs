/*
 * Checks how the presence of KSPCommunityFixes changes feature defaults and gating. Without it, no
 * reason holds any feature back. With its fast loader, features that replace the stock loader
 * default to off, and the written config says so. Features in the KSPCommunityFixes group stay
 * unavailable until its ModuleManagerPostLoad runs and CommunityFixes.Ready turns true.
 */
using KerbalOverEngineering.Options;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public class CommunityFixesTests
    {
        [Fact]
        public void WithoutKspcfNothingIsHeldBack()
        {
            FreshGame.Run(WithoutKspcf);
        }

        static void WithoutKspcf()
        {
            Assert.False(CommunityFixes.Present);
            Assert.Null(CommunityFixes.DefaultReason("Stock.DdsPrefetch"));
            Assert.Null(CommunityFixes.Reason("KSPCommunityFixes.EarlyDlcCache"));
            Assert.True(Settings.Enabled("Stock.DdsPrefetch"));
            // A KSPCF-group feature must wait for KSPCF's post-load, while the stock DLC cache
            // does not, even though KSPCF has its own early DLC cache.
            Assert.True(CommunityFixes.NeedsPostLoad("KSPCommunityFixes.EarlyDlcCache"));
            Assert.False(CommunityFixes.NeedsPostLoad("Stock.DlcLz4Cache"));
            // DatabaseFrameBudget counts as a stock-loader replacement, but EVE's DDS upload does
            // not, even though it also concerns texture loading.
            Assert.True(CommunityFixes.ReplacesStockLoader("Stock.DatabaseFrameBudget"));
            Assert.False(CommunityFixes.ReplacesStockLoader("EVE.DdsDirectUpload"));
        }

        [Fact]
        public void WithKspcfStockLoadersDefaultOffAndKspcfFixesWaitForItsPatches()
        {
            // The KSPCF settings text turns its fast loader on, which is what makes the
            // stock-loader features default to off below.
            FreshGame.RunWith(WithKspcf, FreshGame.KspcfSettings, "KSPCFFastLoader = true\nPatchA = true\n");
        }

        static void WithKspcf()
        {
            // Both KSPCF components exist before the first Settings query below, and the config
            // that query leaves behind already records the KSPCF default.
            new GameObject("KSPCFFastLoader").AddComponent<KSPCommunityFixes.Performance.KSPCFFastLoader>();
            var kspcf = new GameObject("KSPCommunityFixes").AddComponent<KSPCommunityFixes.KSPCommunityFixes>();
            Assert.False(Settings.Enabled("Stock.DdsPrefetch"));
            Assert.Matches(@"// Default off: KSPCF may replace the stock loader\r?\nDdsPrefetch = false", FreshGame.ConfigText);
            Assert.Matches(@"// Requires: Harmony\r?\nExhaustSync = true", FreshGame.ConfigText);
            Assert.Equal("KSPCF fast loader replaces the stock loader", CommunityFixes.Reason("Stock.DdsPrefetch"));
            Assert.Null(CommunityFixes.Reason("Stock.ExhaustSync"));
            Assert.Equal("KSPCF patch state unavailable", CommunityFixes.Reason("KSPCommunityFixes.EarlyDlcCache"));
            // Before this call the KSPCF-group feature reports that patch state is unavailable.
            // After it, Ready is true and the reason clears.
            kspcf.ModuleManagerPostLoad();
            Assert.True(CommunityFixes.Ready);
            Assert.Null(CommunityFixes.Reason("KSPCommunityFixes.EarlyDlcCache"));
        }
    }
}
