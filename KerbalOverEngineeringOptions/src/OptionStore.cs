/*
 * Works out which optional features are in effect, from the feature catalog, a caller-supplied
 * support probe and a text config file. The constructor first records, for every catalog feature,
 * an off request and any reason the probe gives for it being unavailable. If the file is missing
 * it writes a default one from that data, then parses the file. Enabled and Reason then answer
 * from the combined state, following each feature's parent chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace KerbalOverEngineering.Options
{
    public sealed class OptionStore
    {
        /// <summary>
        /// Every catalog key starts false here; only a matching, parseable line in the file can
        /// turn it true.
        /// </summary>
        private readonly Dictionary<string, bool> requested = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Holds only non-null probe results, so being in this map means the feature can't run
        /// whatever the file says.
        /// </summary>
        private readonly Dictionary<string, string> unavailable = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, Feature> features = new Dictionary<string, Feature>(StringComparer.Ordinal);
        /// <summary>
        /// Optional; when null, only support and the feature's DefaultEnabled flag decide what a
        /// freshly generated file turns on.
        /// </summary>
        private readonly Func<Feature, string> defaultDisabledReason;
        public readonly string Path;
        /// <summary>
        /// True only when this instance's own move put the generated file in place.
        /// </summary>
        public bool Created { get; private set; }

        public OptionStore(string path, Func<Feature, string> support, Func<Feature, string> defaultDisabledReason = null)
        {
            this.defaultDisabledReason = defaultDisabledReason;
            Path = System.IO.Path.GetFullPath(path);
            foreach (var feature in Catalog.Features)
            {
                // Dictionary.Add throws on a repeated catalog key, so duplicate keys fail
                // construction.
                features.Add(feature.Key, feature);
                requested.Add(feature.Key, false);
                string reason = support(feature);
                if (reason != null) unavailable.Add(feature.Key, reason);
            }
            // Must follow the loop, because the generated file reads the unavailable reasons;
            // ReadExisting then parses a new file just like an old one.
            if (!File.Exists(Path)) CreateMissing();
            ReadExisting();
        }

        private void CreateMissing()
        {
            var text = new StringBuilder();
            text.AppendLine("// KOE optional fixes. true/false; restart the game after editing.");
            text.AppendLine("// Generated only when absent. Delete this file to detect dependencies again.");
            text.AppendLine("// Existing files are never rewritten. Unknown/missing/invalid options are disabled.");
            text.AppendLine("schemaVersion = " + Catalog.SchemaVersion);
            string currentGroup = null;
            foreach (var feature in Catalog.Features)
            {
                // A section header is written each time the group differs from the previous
                // feature's, so a group split across the catalog gets repeated headers.
                if (currentGroup != feature.Group)
                {
                    currentGroup = feature.Group;
                    text.AppendLine(); text.AppendLine("[" + currentGroup + "]");
                }
                string reason;
                bool supported = !unavailable.TryGetValue(feature.Key, out reason);
                string defaultDisabled = defaultDisabledReason == null ? null : defaultDisabledReason(feature);
                // For example a supported feature with DefaultEnabled true but a non-null
                // default-off reason is written as false.
                bool enabledByDefault = supported && feature.DefaultEnabled && defaultDisabled == null;
                text.AppendLine("// Requires: " + feature.Requirement + (feature.Parent == null ? "" : "; " + feature.Parent));
                // Line breaks are flattened so a reason stays on its comment line; a stray second
                // line would otherwise be parsed as a setting.
                if (!supported) text.AppendLine("// Unavailable: " + reason.Replace('\r', ' ').Replace('\n', ' '));
                else if (defaultDisabled != null) text.AppendLine("// Default off: " + defaultDisabled.Replace('\r', ' ').Replace('\n', ' '));
                else if (!feature.DefaultEnabled) text.AppendLine("// Experimental: disabled by default; enable explicitly for testing.");
                text.AppendLine(feature.Name + " = " + (enabledByDefault ? "true" : "false"));
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            // A unique temp file is written and then moved into place. File.Move fails if the
            // target exists, so if another writer got there first the IOException is swallowed and
            // Created stays false.
            string temp = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                try { File.Move(temp, Path); Created = true; }
                catch (IOException) { if (!File.Exists(Path)) throw; }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        private void ReadExisting()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            var duplicates = new HashSet<string>(StringComparer.Ordinal);
            string group = "";
            foreach (string raw in File.ReadAllLines(Path, Encoding.UTF8))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with // or # are skipped.
                if (line.Length == 0 || line.StartsWith("//") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { group = line.Substring(1, line.Length - 2).Trim(); continue; }
                int separator = line.IndexOf('=');
                // Skips lines with no '=' or with '=' first, since they have no key.
                if (separator < 1) continue;
                // Only schemaVersion is read unqualified; other keys are prefixed with the current
                // section, so "ExhaustSync = true" under [Stock] becomes "Stock.ExhaustSync".
                // Before any header the prefix is just ".".
                string key = line.Substring(0, separator).Trim(), name = key == "schemaVersion" ? key : group + "." + key;
                // The last value is kept, but the name is marked so it is ignored below.
                if (values.ContainsKey(name)) duplicates.Add(name);
                values[name] = line.Substring(separator + 1).Trim();
            }
            string version;
            // A missing, repeated or differently written schemaVersion leaves every option off;
            // the check is an exact text comparison.
            if (!values.TryGetValue("schemaVersion", out version) || version != Catalog.SchemaVersion.ToString() || duplicates.Contains("schemaVersion")) return;
            foreach (var feature in Catalog.Features)
            {
                string value; bool parsed;
                // A repeated, missing or non-boolean value leaves the option off; bool.TryParse
                // accepts true/false in any letter case.
                if (!duplicates.Contains(feature.Key) && values.TryGetValue(feature.Key, out value) && bool.TryParse(value, out parsed)) requested[feature.Key] = parsed;
            }
        }

        public bool Enabled(string key)
        {
            bool value; Feature feature;
            // True only if requested, supported, known and, recursively, its parent is enabled; an
            // unknown key gives false.
            return requested.TryGetValue(key, out value) && value && !unavailable.ContainsKey(key) && features.TryGetValue(key, out feature) && (feature.Parent == null || Enabled(feature.Parent));
        }

        public string Reason(string key)
        {
            string value;
            if (unavailable.TryGetValue(key, out value)) return value;
            Feature feature;
            if (!features.TryGetValue(key, out feature)) return "Unknown option";
            // Null means nothing blocks the option. Unavailability wins over everything, then an
            // off request, then a disabled parent; indexing requested is safe because it shares
            // keys with features.
            return requested[key] ? (feature.Parent != null && !Enabled(feature.Parent)) ? "Requires " + feature.Parent : null : "Disabled or missing in config";
        }
    }
}
