using System;
using System.IO;
using System.Reflection;
using KerbalOverEngineering.Options;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public class ManagedContractTests
    {
        static MethodInfo Run(string body, string before = "")
        {
            string path = Compiler.Build("Mod", "namespace Mod { public class Target { " + before + " public static int Run(int a) { " + body + " } public abstract class Shape { public abstract int Area(); } } }", null);
            return Assembly.Load(File.ReadAllBytes(path)).GetType("Mod.Target").GetMethod("Run");
        }

        [Fact]
        public void FingerprintFollowsTheBodyAlone()
        {
            string original = ManagedContract.Fingerprint(Run("return a + 3;"));
            Assert.Equal(original, ManagedContract.Fingerprint(Run("return a + 3;", "static string Other() { return \"shifts tokens\"; }")));
            Assert.NotEqual(original, ManagedContract.Fingerprint(Run("return a - 3;")));
            Assert.NotEqual(original, ManagedContract.Fingerprint(Run("return a + 4;")));
            Assert.Throws<MissingMethodException>(() => ManagedContract.Fingerprint(null));
        }
    }
}
