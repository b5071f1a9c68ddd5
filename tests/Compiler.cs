using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;

namespace KerbalOverEngineering.Tests
{
    /// <summary>Builds the small assemblies that tests stand in for other mods with.</summary>
    public static class Compiler
    {
        /// <summary>Compiles C# source to name.dll in a new folder, with embedded resources by logical name.</summary>
        public static string Build(string name, string source, string[] references, params Tuple<string, byte[]>[] resources)
        {
            string folder = Path.Combine(Path.GetTempPath(), "koe-build-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var parameters = new CompilerParameters(references ?? new string[0], Path.Combine(folder, name + ".dll"));
            for (int index = 0; index < resources.Length; index++)
            {
                string file = Path.Combine(folder, "resource" + index);
                File.WriteAllBytes(file, resources[index].Item2);
                parameters.CompilerOptions += " -resource:" + file + "," + resources[index].Item1;
            }
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            if (results.Errors.HasErrors) throw new InvalidOperationException(string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
            return parameters.OutputAssembly;
        }

        /// <summary>The path of an assembly that the tests are built with, for a reference.</summary>
        public static string Beside(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }
    }
}
