/*
 * Checks NativeAssets.Extract, which unpacks native files from a module's resources. The
 * native.manifest resource lists file names separated by spaces, and each file's bytes come from
 * native.file.<name>. Files go into KerbalOverEngineering-cache/native/<hash> under the game root,
 * where the hash is taken from the manifest text. Running it again keeps matching files untouched,
 * restores changed ones and adds no others. An entry whose name has a directory part makes Extract
 * throw.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using KerbalOverEngineering.Options;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public class NativeAssetsTests
    {
        static Assembly Module(params Tuple<string, byte[]>[] resources)
        {
            return Assembly.LoadFrom(Compiler.Build("NativeModule", "class Module { }", null, resources));
        }

        static Tuple<string, byte[]> Resource(string name, string text)
        {
            return Tuple.Create(name, Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void ExtractKeepsTheFilesOfAManifestInTheirOwnFolder()
        {
            FreshGame.Run(Extract);
        }

        static void Extract()
        {
            var module = Module(Resource("native.manifest", "one.so two.so"), Resource("native.file.one.so", "one"), Resource("native.file.two.so", "two"));
            string folder = NativeAssets.Extract(module);
            string hash;
            // The folder name is the SHA-256 of the manifest's UTF-8 text, written in lowercase
            // hex without dashes, so a different manifest gets a different folder.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("one.so two.so"))).Replace("-", "").ToLowerInvariant();
            Assert.Equal(Path.GetFullPath(Path.Combine(FreshGame.Root, "KerbalOverEngineering-cache/native/" + hash)), Path.GetFullPath(folder));
            Assert.Equal("one", File.ReadAllText(Path.Combine(folder, "one.so")));
            var written = new DateTime(2020, 1, 1);
            // An old timestamp shows whether the second Extract rewrote a file that was already
            // right.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "one.so"), written);
            // Corrupting two.so checks that a file whose content differs is written again.
            File.WriteAllText(Path.Combine(folder, "two.so"), "stale");
            NativeAssets.Extract(module);
            Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(folder, "one.so")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(folder, "two.so")));
            // Exactly the two listed files are present, with nothing left beside them.
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void ANameWithADirectoryPartIsRefused()
        {
            FreshGame.Run(Unsafe);
        }

        static void Unsafe()
        {
            // The manifest names x, which has no file resource, and the only file resource has a
            // slash in its name. Extract must throw InvalidDataException.
            var module = Module(Resource("native.manifest", "x"), Resource("native.file.sub/evil.so", "evil"));
            Assert.Throws<InvalidDataException>(() => NativeAssets.Extract(module));
        }
    }
}
