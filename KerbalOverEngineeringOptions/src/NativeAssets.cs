/*
 * Extracts embedded native files to a cache directory and reports mods installed at versions older
 * than those the optimizations target. Extract names the directory after the SHA-256 of the
 * native.manifest resource and rewrites each native.file.* resource there only when its content
 * differs. ModVersionNotices reads each reference's version from a JSON file under GameData or
 * from a loaded assembly. Collect returns a tab-keyed notice for each reference that is older than
 * its listed version.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace KerbalOverEngineering.Options {
    public static class NativeAssets {
        public static string Extract(Assembly assembly) {
            string directory;
            using (var sha = SHA256.Create()) using (var manifest = assembly.GetManifestResourceStream("native.manifest")) using (var copy = new MemoryStream()) {
                manifest.CopyTo(copy); byte[] manifestBytes = copy.ToArray();
                // A different manifest hashes to a different directory, so files belonging to
                // different manifests never mix.
                directory = Path.Combine(KSPUtil.ApplicationRootPath, "KerbalOverEngineering-cache/native/" + BitConverter.ToString(sha.ComputeHash(manifestBytes)).Replace("-", "").ToLowerInvariant());
            }
            Directory.CreateDirectory(directory);
            foreach (string resource in assembly.GetManifestResourceNames()) {
                if (!resource.StartsWith("native.file.", StringComparison.Ordinal)) continue;
                // Names with a directory part are rejected: for sub/lib.so, GetFileName gives
                // lib.so, which differs, so it throws.
                string name = resource.Substring("native.file.".Length); if (Path.GetFileName(name) != name) throw new InvalidDataException("Unsafe native asset name");
                byte[] bytes; using (var input = assembly.GetManifestResourceStream(resource)) using (var output = new MemoryStream()) { input.CopyTo(output); bytes = output.ToArray(); }
                string target = Path.Combine(directory, name);
                if (!File.Exists(target) || !Equal(File.ReadAllBytes(target), bytes)) {
                    // Writing a uniquely named temp file and then replacing or moving it means the
                    // target is never left half-written. The finally block deletes the temp file
                    // if the swap did not consume it.
                    string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try { File.WriteAllBytes(temp, bytes); if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
            }
            return directory;
        }
        /// <summary>
        /// Different lengths return false at once; equal lengths are compared by SHA-256 hash.
        /// </summary>
        static bool Equal(byte[] a, byte[] b) {
            if (a.Length != b.Length) return false;
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(a)) == BitConverter.ToString(sha.ComputeHash(b));
        }
    }

    static class ModVersionNotices {
        sealed class Reference {
            /// <summary>
            /// Tab keys the notice and Version is the minimum expected. MetadataPath, relative to
            /// GameData, is used when set; otherwise the loaded assembly named AssemblyName is
            /// used.
            /// </summary>
            public readonly string Tab, Version, MetadataPath, AssemblyName;
            public Reference(string tab, string version, string metadataPath, string assemblyName = null) {
                Tab = tab;
                Version = version;
                MetadataPath = metadataPath;
                AssemblyName = assemblyName;
            }
        }
        static readonly Reference[] References = {
            new Reference("FAR", "0.16.2", "FerramAerospaceResearch/FAR.version"), new Reference("Deferred", "1.3.5", null, "Deferred"),
            new Reference("Scatterer", "0.902", null, "Scatterer"), new Reference("CameraTools", "1.37.1", "CameraTools/CameraTools.version"),
            new Reference("FreeIva", "0.2.20.2", "FreeIva/FreeIva.version"), new Reference("KSPCommunityFixes", "1.41.1", "KSPCommunityFixes/KSPCommunityFixes.version"),
            new Reference("Waterfall", "0.11.1", "Waterfall/Waterfall.version"), new Reference("EVE", "3.1.0", "EnvironmentalVisualEnhancements/EnvironmentalVisualEnhancements.version"),
            new Reference("ParallaxContinued", "1.1.0", "ParallaxContinued/ParallaxContinued.version"),
            new Reference("Firefly", "1.0.6", "Firefly/Firefly.version")
        };

        [Serializable]
        sealed class StringManifest { public string VERSION; }
        [Serializable]
        sealed class VersionParts { public int MAJOR, MINOR, PATCH, BUILD; }
        [Serializable]
        sealed class ObjectManifest { public VersionParts VERSION; }

        /// <summary>
        /// Missing build and revision parts are -1; clamping them to zero makes 1.2 compare equal
        /// to 1.2.0.0.
        /// </summary>
        static Version Normalize(Version version) {
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }

        /// <summary>
        /// Tries the object form first, rejecting negative or all-zero parts, then a VERSION string
        /// parsed by Version.TryParse. An ArgumentException from malformed JSON falls through, and
        /// null means no usable version.
        /// </summary>
        static Version ReadManifest(string path) {
            string text = System.IO.File.ReadAllText(path);
            try {
                ObjectManifest manifest = UnityEngine.JsonUtility.FromJson<ObjectManifest>(text);
                VersionParts parts = manifest == null ? null : manifest.VERSION;
                if (parts != null && parts.MAJOR >= 0 && parts.MINOR >= 0 && parts.PATCH >= 0 && parts.BUILD >= 0
                    && (parts.MAJOR != 0 || parts.MINOR != 0 || parts.PATCH != 0 || parts.BUILD != 0))
                    return new Version(parts.MAJOR, parts.MINOR, parts.PATCH, parts.BUILD);
            } catch (ArgumentException) { }
            try {
                StringManifest manifest = UnityEngine.JsonUtility.FromJson<StringManifest>(text);
                Version parsed;
                if (manifest != null && Version.TryParse(manifest.VERSION, out parsed))
                    return Normalize(parsed);
            } catch (ArgumentException) { }
            return null;
        }

        /// <summary>
        /// When MetadataPath is set, only that file counts: a missing file, an IO error or an
        /// access error gives null, with no assembly fallback. Otherwise the first loaded assembly
        /// whose name matches, ignoring case, supplies the version.
        /// </summary>
        static Version InstalledVersion(Reference reference, string gameData, Assembly[] assemblies) {
            if (reference.MetadataPath != null) {
                string path = System.IO.Path.Combine(gameData, reference.MetadataPath);
                try { return System.IO.File.Exists(path) ? ReadManifest(path) : null; }
                catch (System.IO.IOException) { return null; }
                catch (UnauthorizedAccessException) { return null; }
            }
            foreach (Assembly assembly in assemblies) {
                AssemblyName name = assembly.GetName();
                if (String.Equals(name.Name, reference.AssemblyName, StringComparison.OrdinalIgnoreCase))
                    return name.Version == null ? null : Normalize(name.Version);
            }
            return null;
        }

        /// <summary>
        /// Mods that are absent, unreadable, or at or above the reference version get no entry. Add
        /// throws on a repeated key, so the tabs in References must stay distinct.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> Collect() {
            var notices = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            string gameData = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Reference reference in References) {
                Version installed = InstalledVersion(reference, gameData, assemblies);
                if (installed == null || installed >= Normalize(new Version(reference.Version))) continue;
                int parts = installed.Revision == 0 ? 3 : 4;
                notices.Add(reference.Tab, "Installed version: " + installed.ToString(parts) + ". KOE optimizations were developed against version " + reference.Version + ". Update to that version for the intended optimization support.");
            }
            return notices;
        }
    }
}
