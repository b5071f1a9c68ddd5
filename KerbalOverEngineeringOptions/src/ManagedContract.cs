/*
 * Checks by reflection that other loaded assemblies still expose the members a feature needs, and
 * that a method body has not changed. Fingerprint uses TypeName and MemberName to write a method's
 * signature, locals, exception clauses and every IL instruction as canonical text, then hashes
 * that text. Require compares the hash to an expected value. The Problem methods return null when
 * a named feature can run and a readable reason otherwise, finding members by name through Method
 * and EveDdsLoader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace KerbalOverEngineering.Options {
    public static class ManagedContract {
        /// <summary>
        /// Maps each opcode's Value to its OpCode, built from every public static OpCode field.
        /// Two-byte opcodes are stored under negative Values.
        /// </summary>
        static readonly Dictionary<short, OpCode> codes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(OpCode)).Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        /// <summary>
        /// Collapses each name matching the numbered display-class pattern into one fixed token, so
        /// renumbering those nested types leaves the text unchanged. For example,
        /// Outer+&lt;&gt;c__DisplayClass3_0 becomes Outer+&lt;&gt;closure. Null becomes the empty
        /// string.
        /// </summary>
        static string Name(string name) { return Regex.Replace(name ?? "", @"<>c__DisplayClass\d+_\d+", "<>closure"); }
        /// <summary>
        /// A generic parameter is written as !n if it belongs to a type and !!n if it belongs to a
        /// method, by position. Element types recurse and add [rank], &amp; or *, so a
        /// one-dimensional array ends in [1]. Other types are written as Assembly:FullName,
        /// followed by their generic arguments in angle brackets.
        /// </summary>
        static string TypeName(Type type) {
            if (type.IsGenericParameter) return (type.DeclaringMethod == null ? "!" : "!!") + type.GenericParameterPosition;
            if (type.HasElementType) return TypeName(type.GetElementType()) + (type.IsArray ? "[" + type.GetArrayRank() + "]" : type.IsByRef ? "&" : "*");
            string result = type.Assembly.GetName().Name + ":" + Name(type.IsGenericType ? type.GetGenericTypeDefinition().FullName : type.FullName);
            return !type.IsGenericType ? result : result + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName).ToArray()) + ">";
        }
        /// <summary>
        /// A field adds its type and static flag. A method adds its generic arguments, parameter
        /// types, return type (or ctor) and static flag, so an overload or signature change alters
        /// the text. Any other member kind throws NotSupportedException.
        /// </summary>
        static string MemberName(MemberInfo member) {
            var type = member as Type;
            if (type != null) return TypeName(type);
            string result = TypeName(member.DeclaringType) + "::" + Name(member.Name);
            var field = member as FieldInfo;
            if (field != null) return result + ":" + TypeName(field.FieldType) + ":" + field.IsStatic;
            var method = member as MethodBase; if (method == null) throw new NotSupportedException("Unsupported IL member: " + result);
            var returned = method as MethodInfo;
            return result + (method.IsGenericMethod ? "<" + string.Join(",", method.GetGenericArguments().Select(TypeName).ToArray()) + ">" : "") + "(" + string.Join(",", method.GetParameters().Select(p => TypeName(p.ParameterType)).ToArray()) + "):" + (returned == null ? "ctor" : TypeName(returned.ReturnType)) + ":" + method.IsStatic;
        }
        /// <summary>
        /// Throws MissingMethodException for null and NotSupportedException for a method without a
        /// managed body. Otherwise it returns 64 lowercase hex characters of the SHA-256 of the
        /// canonical text.
        /// </summary>
        public static string Fingerprint(MethodBase method) {
            if (method == null) throw new MissingMethodException("Required mod method is missing");
            var body = method.GetMethodBody(); if (body == null) throw new NotSupportedException("Required method has no managed body: " + method.Name);
            var text = new StringBuilder(MemberName(method)).Append('|').Append(body.InitLocals);
            foreach (var local in body.LocalVariables) text.Append('|').Append(TypeName(local.LocalType)).Append(':').Append(local.IsPinned);
            foreach (var clause in body.ExceptionHandlingClauses) {
                text.Append('|').Append(clause.Flags).Append(':').Append(clause.TryOffset).Append(':').Append(clause.TryLength).Append(':').Append(clause.HandlerOffset).Append(':').Append(clause.HandlerLength);
                if (clause.Flags == ExceptionHandlingClauseOptions.Clause) text.Append(':').Append(TypeName(clause.CatchType));
                if (clause.Flags == ExceptionHandlingClauseOptions.Filter) text.Append(':').Append(clause.FilterOffset);
            }
            byte[] il = body.GetILAsByteArray();
            // These generic arguments are passed to ResolveMember so that tokens referring to
            // generic context resolve in this instantiation.
            var declaringArgs = method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
            var methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
            for (int i = 0; i < il.Length; ) {
                // A 0xfe byte starts a two-byte opcode: 0xfe then 0x01 forms 0xfe01, and the cast
                // to short turns it into the table's key for that opcode. An unknown byte makes
                // the lookup throw KeyNotFoundException.
                short value = il[i++]; if (value == 0xfe) value = (short)(0xfe00 | il[i++]);
                OpCode op = codes[value]; text.Append('|').Append(op.Name).Append(':');
                int operand;
                // Gives the operand size in bytes. Every unlisted kind (tokens, strings, 32-bit
                // integers, long branches, short floats) takes four bytes. A switch takes a
                // four-byte count plus four bytes per target, so three targets give 16. Checked
                // arithmetic turns a huge count into OverflowException.
                switch (op.OperandType) {
                    case OperandType.InlineNone: operand = 0; break;
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: operand = 1; break;
                    case OperandType.InlineVar: operand = 2; break;
                    case OperandType.InlineI8: case OperandType.InlineR: operand = 8; break;
                    case OperandType.InlineSwitch: operand = checked(4 + 4 * BitConverter.ToInt32(il, i)); break;
                    case OperandType.InlineSig: throw new NotSupportedException("Indirect IL signatures require a separate contract");
                    default: operand = 4; break;
                }
                // Writing the test against il.Length - operand avoids overflowing i + operand. A
                // negative size or an operand running past the end of the IL both throw.
                if (operand < 0 || i > il.Length - operand) throw new BadImageFormatException("Truncated IL operand");
                // Tokens become resolved member names and string literals become Base64 of their
                // UTF-8 bytes, so token numbers do not affect the hash. Other operands, such as
                // branch offsets and local indexes, are appended as raw hex.
                switch (op.OperandType) {
                    case OperandType.InlineField: case OperandType.InlineMethod: case OperandType.InlineTok: case OperandType.InlineType:
                        text.Append(MemberName(method.Module.ResolveMember(BitConverter.ToInt32(il, i), declaringArgs, methodArgs))); break;
                    case OperandType.InlineString:
                        string literal = method.Module.ResolveString(BitConverter.ToInt32(il, i));
                        text.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(literal))); break;
                    default:
                        for (int b = 0; b < operand; b++) text.Append(il[i + b].ToString("x2", System.Globalization.CultureInfo.InvariantCulture)); break;
                }
                i += operand;
            }
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Throws with the declaring type and method name on any mismatch.
        /// </summary>
        public static void Require(MethodBase method, string expected) {
            if (Fingerprint(method) != expected) throw new NotSupportedException("Mod algorithm changed: " + method.DeclaringType.FullName + "." + method.Name);
        }
        /// <summary>
        /// Returns null if the assembly or type is missing, or if no method of that name takes
        /// exactly these parameter types. Public and non-public, instance and static members are
        /// all searched.
        /// </summary>
        public static MethodInfo Method(Assembly assembly, string type, string name, params Type[] args) {
            Type result = assembly == null ? null : assembly.GetType(type, false);
            return result == null ? null : result.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, args, null);
        }
        /// <summary>
        /// If the assembly references the named texture-loader assembly, every feature is rejected
        /// before the per-feature check. An unrecognised feature name also yields a reason rather
        /// than null.
        /// </summary>
        public static string ParallaxProblem(Assembly assembly, string feature) {
            if (assembly == null) return "ParallaxContinued is missing";
            if (assembly.GetReferencedAssemblies().Any(a => a.Name == "KSPTextureLoader")) return "Installed Parallax uses the upstream loading pipeline; KOE " + feature + " is unnecessary or unsupported";
            switch (feature) {
                case "GpuSkyboxCopy": return Method(assembly, "Parallax.Scaled_System.SkyboxControl", "ExtractSkyboxFrom", typeof(UnityEngine.GameObject)) == null ? "Parallax skybox API unavailable" : null;
                case "DdsDirectUpload": return Method(assembly, "Parallax.TextureLoader", "LoadDDSTexture", typeof(string), typeof(bool), typeof(bool)) == null ? "Parallax DDS API unavailable" : null;
                case "BiomeRgbPreparation": case "LaunchTextureRetention": return Method(assembly, "Parallax.ScatterManager", "DominantBodyLoaded", typeof(string)) == null ? "Parallax scatter API unavailable" : null;
                default: return "Unknown Parallax feature";
            }
        }
        public static string EveProblem(Assembly assembly, Assembly utils, string feature) {
            if (assembly == null) return "Atmosphere is missing";
            // Two feature names are checked against the loader method in utils. The rest only need
            // one type in assembly, and any name not matched explicitly falls through to the
            // renderer type.
            if (feature == "TexturePrefetch" || feature == "DdsDirectUpload") return EveDdsLoader(utils) == null ? "EVE DDS loader API unavailable" : null;
            string type = feature == "MenuInitScheduler" ? "Atmosphere.CelestialBodyCloudsHandler" : feature == "CurveBakeHoist" || feature == "CoverageZeroCull" ? "Atmosphere.CloudsRaymarchedVolume" : "Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer";
            return assembly.GetType(type, false) == null ? "EVE API unavailable for " + feature : null;
        }
        /// <summary>
        /// Matches a static void DDSToTexture by its parameter types' full names, in order; nested
        /// types appear with + in FullName. Returns null when the type or the method is absent.
        /// </summary>
        public static MethodInfo EveDdsLoader(Assembly utils) {
            Type type = utils == null ? null : utils.GetType("Utils.TextureConverter", false); if (type == null) return null;
            var parameters = new[] {"GameDatabase+TextureInfo", "System.Boolean", "UnityEngine.Vector2", "System.String", "System.Boolean"};
            return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy).SingleOrDefault(m => m.Name == "DDSToTexture" && m.ReturnType == typeof(void) && m.GetParameters().Select(p => p.ParameterType.FullName).SequenceEqual(parameters));
        }
        public static string IndexedBiomeProblem(Type provider) {
            // Accepts only this exact type from this exact assembly. If the type itself declares
            // CompileRGB or CompileRGBA (inherited ones do not count), a reason is returned;
            // otherwise the result is null.
            if (provider == null || provider.FullName != "Kopernicus.Components.KopernicusCBAttributeMapSO" || provider.Assembly.GetName().Name != "Kopernicus") return "Kopernicus indexed biome provider is missing";
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            return provider.GetMethods(flags).Any(m => m.Name == "CompileRGB" || m.Name == "CompileRGBA") ? "Kopernicus owns optimized biome texture compilation" : null;
        }
    }
}
