using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace KerbalOverEngineering.Options
{
    /// <summary>
    /// Builds a stable text description of a method's IL and metadata and hashes it, so patches can
    /// refuse to run when another mod's method body no longer matches the one they were written
    /// against.
    /// </summary>
    public static class ManagedContract
    {
        /// <summary>
        /// Maps every opcode value to its OpCode so raw IL bytes can be decoded; two-byte opcodes
        /// are keyed by their full 0xFEnn value.
        /// </summary>
        static readonly Dictionary<short, OpCode> codes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(OpCode))
            .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        static string Name(string name)
        {
            // Compiler-generated closure class names carry counters that shift when unrelated code
            // changes, so they are collapsed to keep the fingerprint stable across such edits.
            return Regex.Replace(name ?? "", @"<>c__DisplayClass\d+_\d+", "<>closure");
        }

        static string TypeName(Type type)
        {
            // Generic parameters are written by position, "!" for type-level and "!!" for
            // method-level, so a renamed type parameter does not change the hash.
            if (type.IsGenericParameter)
                return (type.DeclaringMethod == null ? "!" : "!!") + type.GenericParameterPosition;
            if (type.HasElementType)
                return TypeName(type.GetElementType()) + (type.IsArray ? "[" + type.GetArrayRank() + "]" : type.IsByRef ? "&" : "*");
            // The assembly name is included so same-named types from different assemblies never
            // collide.
            var result = type.Assembly.GetName().Name + ":" + Name(type.IsGenericType ? type.GetGenericTypeDefinition().FullName : type.FullName);
            return type.IsGenericType ? result + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName).ToArray()) + ">" : result;
        }

        static string MemberName(MemberInfo member)
        {
            var type = member as Type;
            if (type != null) return TypeName(type);
            var result = TypeName(member.DeclaringType) + "::" + Name(member.Name);
            var field = member as FieldInfo;
            if (field != null) return result + ":" + TypeName(field.FieldType) + ":" + field.IsStatic;
            var method = member as MethodBase;
            // Only types, fields and methods or constructors can appear as IL tokens here;
            // anything else stops fingerprinting rather than being silently skipped.
            if (method == null) throw new NotSupportedException("Unsupported IL member: " + result);
            var rm = method as MethodInfo;
            return result + (method.IsGenericMethod ? "<" + string.Join(",", method.GetGenericArguments().Select(TypeName).ToArray()) + ">" : "") +
                "(" + string.Join(",", method.GetParameters().Select(p => TypeName(p.ParameterType)).ToArray()) + "):" +
                (rm == null ? "ctor" : TypeName(rm.ReturnType)) + ":" + method.IsStatic;
        }

        public static string Fingerprint(MethodBase method)
        {
            if (method == null) throw new MissingMethodException("Required mod method is missing");
            // Abstract, extern and interface methods have no body and cannot be compared.
            var body = method.GetMethodBody();
            if (body == null) throw new NotSupportedException("Required method has no managed body: " + method.Name);
            var text = new StringBuilder(MemberName(method)).Append('|').Append(body.InitLocals);
            foreach (var local in body.LocalVariables)
                text.Append('|').Append(TypeName(local.LocalType)).Append(':').Append(local.IsPinned);
            foreach (var h in body.ExceptionHandlingClauses)
            {
                text.Append('|').Append(h.Flags).Append(':').Append(h.TryOffset).Append(':')
                    .Append(h.TryLength).Append(':').Append(h.HandlerOffset).Append(':').Append(h.HandlerLength);
                if (h.Flags == ExceptionHandlingClauseOptions.Clause) text.Append(':').Append(TypeName(h.CatchType));
                if (h.Flags == ExceptionHandlingClauseOptions.Filter) text.Append(':').Append(h.FilterOffset);
            }
            var il = body.GetILAsByteArray();
            // Passing the generic arguments lets ResolveMember resolve tokens that refer to the
            // method's own type or method parameters.
            var declaringArgs = method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
            var methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
            int size;
            for (int i = 0; i < il.Length; i += size)
            {
                short v = il[i++];
                // Byte 254 (0xFE) prefixes the two-byte opcodes; the second byte is read and
                // combined into the dictionary key.
                if (v == 254) v = (short)(0xfe00 | il[i++]);
                // An unknown opcode value throws KeyNotFoundException, so malformed IL fails
                // instead of producing a hash.
                OpCode op = codes[v];
                text.Append('|').Append(op.Name).Append(':');
                switch (op.OperandType)
                {
                case OperandType.InlineNone: size = 0; break;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar: size = 1; break;
                case OperandType.InlineVar: size = 2; break;
                case OperandType.InlineI8:
                case OperandType.InlineR: size = 8; break;
                // A switch operand is a 4-byte count followed by that many 4-byte targets, e.g. 3
                // targets gives 16 bytes; checked arithmetic makes a huge count throw rather than
                // wrap.
                case OperandType.InlineSwitch: size = checked(4 + 4 * BitConverter.ToInt32(il, i)); break;
                case OperandType.InlineSig: throw new NotSupportedException("Indirect IL signatures require a separate contract");
                default: size = 4; break;
                }
                // Rejects a negative size or an operand running past the end of the IL array
                // before any bytes are read.
                if (size < 0 || i > il.Length - size) throw new BadImageFormatException("Truncated IL operand");
                switch (op.OperandType)
                {
                case OperandType.InlineField:
                case OperandType.InlineMethod:
                case OperandType.InlineTok:
                case OperandType.InlineType:
                    // Tokens are resolved to names, because raw token numbers change whenever the
                    // target assembly is rebuilt even if the code is unchanged.
                    text.Append(MemberName(method.Module.ResolveMember(BitConverter.ToInt32(il, i), declaringArgs, methodArgs))); break;
                case OperandType.InlineString:
                    string constant = method.Module.ResolveString(BitConverter.ToInt32(il, i));
                    // String constants are Base64-encoded so characters such as '|' or ':' inside
                    // them cannot blur the field separators.
                    text.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(constant))); break;
                default:
                    for (int b = 0; b < size; b++) text.Append(il[i + b].ToString("x2", CultureInfo.InvariantCulture));
                    break;
                }
            }
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Throws rather than returning false, so a caller cannot carry on and patch a method whose
        /// body has changed.
        /// </summary>
        public static void Require(MethodBase method, string expected)
        {
            if (Fingerprint(method) != expected)
                throw new NotSupportedException("Mod algorithm changed: " + method.DeclaringType.FullName + "." + method.Name);
        }
        public static MethodInfo Method(Assembly assembly, string type, string name, params Type[] args)
        {
            // Returns null for a missing assembly, type or overload, so callers can treat all
            // three as "API unavailable".
            var t = assembly == null ? null : assembly.GetType(type, false);
            return t == null ? null : t.GetMethod(name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static |
                BindingFlags.FlattenHierarchy, null, args, null);
        }
        public static string ParallaxProblem(Assembly assembly, string feature)
        {
            if (assembly == null)
                return "ParallaxContinued is missing";
            // A reference to KSPTextureLoader marks the upstream pipeline, where these features
            // are rejected whatever methods exist.
            bool upstreamPipeline = assembly.GetReferencedAssemblies().Any(a => a.Name == "KSPTextureLoader");
            if (upstreamPipeline)
                return "Installed Parallax uses the upstream loading pipeline; KOE " + feature + " is unnecessary or unsupported";
            switch (feature)
            {
            case "GpuSkyboxCopy":
                return Method(assembly, "Parallax.Scaled_System.SkyboxControl", "ExtractSkyboxFrom", typeof(UnityEngine.GameObject)) == null ? "Parallax skybox API unavailable" : null;
            case "DdsDirectUpload":
                return Method(assembly, "Parallax.TextureLoader", "LoadDDSTexture", typeof(string), typeof(bool), typeof(bool)) == null ? "Parallax DDS API unavailable" : null;
            case "BiomeRgbPreparation":
            case "LaunchTextureRetention":
                return Method(assembly, "Parallax.ScatterManager", "DominantBodyLoaded", typeof(string)) == null ? "Parallax scatter API unavailable" : null;
            default:
                return "Unknown Parallax feature";
            }
        }
        public static string EveProblem(Assembly assembly, Assembly utils, string feature)
        {
            if (assembly == null)
                return "Atmosphere is missing";
            // These two features depend only on the utility assembly's DDS loader, not on the
            // Atmosphere types below.
            if (feature == "TexturePrefetch" || feature == "DdsDirectUpload")
                return EveDdsLoader(utils) == null ? "EVE DDS loader API unavailable" : null;
            // Any feature name not listed falls through to the deferred renderer type rather than
            // being reported as unknown.
            string type = feature == "MenuInitScheduler" ? "Atmosphere.CelestialBodyCloudsHandler" :
                feature == "CurveBakeHoist" || feature == "CoverageZeroCull" ? "Atmosphere.CloudsRaymarchedVolume" :
                "Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer";
            return assembly.GetType(type, false) == null ? "EVE API unavailable for " + feature : null;
        }
        public static MethodInfo EveDdsLoader(Assembly utils)
        {
            var type = utils == null ? null : utils.GetType("Utils.TextureConverter", false);
            if (type == null) return null;
            var parameters = new[] { "GameDatabase+TextureInfo", "System.Boolean", "UnityEngine.Vector2", "System.String", "System.Boolean" };
            // Matches parameters by full type name because those types come from other assemblies;
            // SingleOrDefault throws if two overloads match.
            return type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .SingleOrDefault(m => m.Name == "DDSToTexture" && m.ReturnType == typeof(void) &&
                    m.GetParameters().Select(p => p.ParameterType.FullName).SequenceEqual(parameters));
        }
        public static string IndexedBiomeProblem(Type provider)
        {
            if (provider == null ||
                provider.FullName != "Kopernicus.Components.KopernicusCBAttributeMapSO" ||
                provider.Assembly.GetName().Name != "Kopernicus")
                return "Kopernicus indexed biome provider is missing";
            const BindingFlags all = BindingFlags.Public | BindingFlags.Instance |
                BindingFlags.FlattenHierarchy | BindingFlags.DeclaredOnly;
            // DeclaredOnly limits the check to methods declared on the provider itself, not
            // inherited ones.
            if (provider.GetMethods(all).Any(m => m.Name == "CompileRGB" || m.Name == "CompileRGBA"))
                return "Kopernicus owns optimized biome texture compilation";
            return null;
        }
    }
}
