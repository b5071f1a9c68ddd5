using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace KerbalOverEngineering.Options
{
    /// <summary>
    /// KSPCommunityFixes (KSPCF) compatibility. KSPCF is read by reflection only, so this assembly loads without it.
    /// </summary>
    public static class CommunityFixes
    {
        private static readonly string[] stockLoaders = {
            "Stock.DdsDirectUpload", "Stock.DdsPrefetch", "Stock.PngPipeline", "Stock.DlcLz4Cache", "Stock.DlcEarlyPreparation",
            "Stock.DatabaseChildWaitDrain", "Stock.DatabaseReadyAsyncDrain", "Stock.DatabaseFrameBudget"
        };

        private static Assembly Assembly
        {
            get { return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "KSPCommunityFixes"); }
        }

        public static bool Present { get { return Assembly != null; } }

        /// <summary>KSPCF has applied its patches once its enabled-patch set holds a name.</summary>
        public static bool Ready
        {
            get
            {
                var assembly = Assembly;
                var type = assembly == null ? null : assembly.GetType("KSPCommunityFixes.KSPCommunityFixes", false);
                var field = type == null ? null : type.GetField("enabledPatches", BindingFlags.Public | BindingFlags.Static);
                var patches = field == null ? null : field.GetValue(null) as IEnumerable;
                return patches != null && patches.Cast<object>().Any();
            }
        }

        private static bool FastLoader
        {
            get
            {
                var assembly = Assembly;
                var type = assembly == null ? null : assembly.GetType("KSPCommunityFixes.Performance.KSPCFFastLoader", false);
                var property = type == null ? null : type.GetProperty("IsPatchEnabled", BindingFlags.Public | BindingFlags.Static);
                return property != null && (bool)property.GetValue(null, null);
            }
        }

        /// <summary>The KSPCommunityFixes group changes KSPCF's own patches, so it starts after KSPCF applied them.</summary>
        public static bool NeedsPostLoad(string key)
        {
            return Array.Exists(Catalog.Features, feature => feature.Key == key && feature.Group == "KSPCommunityFixes");
        }

        public static bool ReplacesStockLoader(string key)
        {
            return Array.IndexOf(stockLoaders, key) >= 0;
        }

        /// <summary>The reason that the generated options file writes a feature off by default.</summary>
        public static string DefaultReason(string key)
        {
            return Present && ReplacesStockLoader(key) ? "KSPCF may replace the stock loader" : null;
        }

        /// <summary>Why KSPCF's current state keeps an enabled feature from running, or null.</summary>
        public static string Reason(string key)
        {
            if (!Present) return null;
            if (NeedsPostLoad(key) && !Ready) return "KSPCF patch state unavailable";
            if (ReplacesStockLoader(key) && FastLoader) return "KSPCF fast loader replaces the stock loader";
            return null;
        }
    }
}
