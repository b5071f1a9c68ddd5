/*
 * Compiles small assemblies from source with Compiler.Build, loads them and runs ManagedContract's
 * reflection checks against them. Fingerprint hashes one method's body so that Require can reject
 * a changed target. Method finds an overload by its exact parameter types. ParallaxProblem,
 * EveProblem and IndexedBiomeProblem return null when an installed mod offers what a feature
 * needs, or else a reason. The assembly names given to Mod matter, because the checks tell mods
 * apart by them.
 */
using System;
using System.IO;
using System.Reflection;
using KerbalOverEngineering.Options;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public class ManagedContractTests
    {
        /// <summary>
        /// Loads the built file from its bytes, so each call gives a separate assembly even when
        /// the name repeats.
        /// </summary>
        static Assembly Mod(string name, string source, params string[] references)
        {
            return Assembly.Load(File.ReadAllBytes(Compiler.Build(name, source, references)));
        }

        /// <summary>
        /// Wraps the body in Mod.Target.Run(int). The before text adds members ahead of Run, so a
        /// test can change the surroundings while leaving Run's body alone.
        /// </summary>
        static MethodInfo Run(string body, string before = "")
        {
            return Mod("Mod", "namespace Mod { public class Target { " + before + " public static int Run(int a) { " + body + " } } }").GetType("Mod.Target").GetMethod("Run");
        }

        [Fact]
        public void FingerprintFollowsTheBodyAlone()
        {
            var method = Run("return a + 3;");
            string original = ManagedContract.Fingerprint(method);
            // An extra method now comes before Run, yet the fingerprint is the same, so only Run's
            // own body counts.
            Assert.Equal(original, ManagedContract.Fingerprint(Run("return a + 3;", "static string Other() { return \"moves the tokens\"; }")));
            // Changing only the operator, or only the constant on the next line, changes the
            // fingerprint.
            Assert.NotEqual(original, ManagedContract.Fingerprint(Run("return a - 3;")));
            Assert.NotEqual(original, ManagedContract.Fingerprint(Run("return a + 4;")));
            // A null method gives MissingMethodException rather than ArgumentNullException.
            Assert.Throws<MissingMethodException>(() => ManagedContract.Fingerprint(null));
            // Stream.Flush is abstract and has no body to hash, which gives NotSupportedException.
            Assert.Throws<NotSupportedException>(() => ManagedContract.Fingerprint(typeof(Stream).GetMethod("Flush")));
            // Require returns quietly on a match and throws NotSupportedException on a mismatch.
            ManagedContract.Require(method, original);
            Assert.Throws<NotSupportedException>(() => ManagedContract.Require(method, ManagedContract.Fingerprint(Run("return a + 4;"))));
        }

        /// <summary>
        /// The smallest Parallax surface that the checks accept. DominantBodyLoaded is private, and
        /// ExtractSkyboxFrom is declared on SkyboxBase and inherited by SkyboxControl.
        /// </summary>
        const string ParallaxApi = "namespace Parallax { public class TextureLoader { public static void LoadDDSTexture(string path, bool a, bool b) { } }"
            + " public class ScatterManager { void DominantBodyLoaded(string body) { } } }"
            + " namespace Parallax.Scaled_System { public class SkyboxBase { public static void ExtractSkyboxFrom(UnityEngine.GameObject source) { } } public class SkyboxControl : SkyboxBase { } }";

        [Fact]
        public void MethodFindsAnOverloadByItsExactParameters()
        {
            var parallax = Mod("ParallaxContinued", ParallaxApi, Compiler.Beside("UnityEngine.dll"));
            Assert.NotNull(ManagedContract.Method(parallax, "Parallax.TextureLoader", "LoadDDSTexture", typeof(string), typeof(bool), typeof(bool)));
            // Finding the private DominantBodyLoaded shows that Method also searches non-public
            // members.
            Assert.NotNull(ManagedContract.Method(parallax, "Parallax.ScatterManager", "DominantBodyLoaded", typeof(string)));
            // The same name with fewer parameters gives null, since only an exact parameter list
            // matches. A missing type and a null assembly also give null rather than throwing.
            Assert.Null(ManagedContract.Method(parallax, "Parallax.TextureLoader", "LoadDDSTexture", typeof(string)));
            Assert.Null(ManagedContract.Method(parallax, "Parallax.Missing", "LoadDDSTexture", typeof(string), typeof(bool), typeof(bool)));
            Assert.Null(ManagedContract.Method(null, "Parallax.TextureLoader", "LoadDDSTexture", typeof(string), typeof(bool), typeof(bool)));
        }

        [Fact]
        public void ParallaxProblemNamesWhatTheInstalledParallaxLacks()
        {
            var parallax = Mod("ParallaxContinued", ParallaxApi, Compiler.Beside("UnityEngine.dll"));
            foreach (string feature in new[] { "GpuSkyboxCopy", "DdsDirectUpload", "BiomeRgbPreparation", "LaunchTextureRetention" })
                Assert.Null(ManagedContract.ParallaxProblem(parallax, feature));
            Assert.Equal("Unknown Parallax feature", ManagedContract.ParallaxProblem(parallax, "Other"));
            Assert.Equal("ParallaxContinued is missing", ManagedContract.ParallaxProblem(null, "GpuSkyboxCopy"));
            // This bare assembly has the type but none of the methods, so each feature reports the
            // API it lacks.
            var bare = Mod("ParallaxContinued", "namespace Parallax { public class TextureLoader { } }");
            Assert.Equal("Parallax skybox API unavailable", ManagedContract.ParallaxProblem(bare, "GpuSkyboxCopy"));
            Assert.Equal("Parallax DDS API unavailable", ManagedContract.ParallaxProblem(bare, "DdsDirectUpload"));
            Assert.Equal("Parallax scatter API unavailable", ManagedContract.ParallaxProblem(bare, "BiomeRgbPreparation"));
            // A Parallax that references a KSPTextureLoader assembly is treated as using the
            // upstream pipeline. GpuSkyboxCopy is then refused even though the whole API is
            // present.
            string loader = Compiler.Build("KSPTextureLoader", "namespace KSPTextureLoader { public class Loader { } }", null);
            var upstream = Mod("ParallaxContinued", ParallaxApi + " public class Uses { public KSPTextureLoader.Loader loader; }", Compiler.Beside("UnityEngine.dll"), loader);
            Assert.Equal("Installed Parallax uses the upstream loading pipeline; KOE GpuSkyboxCopy is unnecessary or unsupported", ManagedContract.ParallaxProblem(upstream, "GpuSkyboxCopy"));
        }

        [Fact]
        public void EveProblemChecksTheTypesAndTheDdsLoaderOfEachFeature()
        {
            // The Atmosphere types alone satisfy some EVE features. DDSToTexture is declared on
            // ConverterBase and takes the nested GameDatabase.TextureInfo.
            var atmosphere = Mod("Atmosphere", "namespace Atmosphere { public class CelestialBodyCloudsHandler { } public class DeferredRaymarchedVolumetricCloudsRenderer { } }");
            var utils = Mod("Utils", "public class GameDatabase { public class TextureInfo { } }"
                + " namespace Utils { public class ConverterBase { public static void DDSToTexture(GameDatabase.TextureInfo info, bool a, UnityEngine.Vector2 size, string name, bool b) { } }"
                + " public class TextureConverter : ConverterBase { } }", Compiler.Beside("UnityEngine.dll"));
            // Without Atmosphere every feature fails, whatever Utils offers.
            Assert.Equal("Atmosphere is missing", ManagedContract.EveProblem(null, utils, "LayerOrderMemo"));
            Assert.Null(ManagedContract.EveProblem(atmosphere, null, "MenuInitScheduler"));
            Assert.Null(ManagedContract.EveProblem(atmosphere, null, "LayerOrderMemo"));
            // With utils null, CurveBakeHoist still fails for lack of some Atmosphere type, and
            // TexturePrefetch fails for lack of the DDS loader. MenuInitScheduler and
            // LayerOrderMemo need neither.
            Assert.Equal("EVE API unavailable for CurveBakeHoist", ManagedContract.EveProblem(atmosphere, null, "CurveBakeHoist"));
            Assert.Equal("EVE DDS loader API unavailable", ManagedContract.EveProblem(atmosphere, null, "TexturePrefetch"));
            Assert.Null(ManagedContract.EveProblem(atmosphere, utils, "DdsDirectUpload"));
            // EveDdsLoader finds the loader in Utils and gives null for an assembly without it.
            Assert.Equal("DDSToTexture", ManagedContract.EveDdsLoader(utils).Name);
            Assert.Null(ManagedContract.EveDdsLoader(atmosphere));
        }

        [Fact]
        public void IndexedBiomeProblemAcceptsOnlyAKopernicusProviderThatDoesNotCompileItself()
        {
            const string provider = "namespace Kopernicus.Components { public class KopernicusCBAttributeMapSO { ";
            // The same type name is built three ways: in a Kopernicus assembly, in one that also
            // declares CompileRGB, and in an assembly named Other. Only the first passes.
            var plain = Mod("Kopernicus", provider + "} }").GetType("Kopernicus.Components.KopernicusCBAttributeMapSO");
            var compiling = Mod("Kopernicus", provider + "public void CompileRGB() { } } }").GetType("Kopernicus.Components.KopernicusCBAttributeMapSO");
            var elsewhere = Mod("Other", provider + "} }").GetType("Kopernicus.Components.KopernicusCBAttributeMapSO");
            Assert.Null(ManagedContract.IndexedBiomeProblem(plain));
            Assert.Equal("Kopernicus owns optimized biome texture compilation", ManagedContract.IndexedBiomeProblem(compiling));
            Assert.Equal("Kopernicus indexed biome provider is missing", ManagedContract.IndexedBiomeProblem(elsewhere));
            Assert.Equal("Kopernicus indexed biome provider is missing", ManagedContract.IndexedBiomeProblem(null));
        }
    }
}
