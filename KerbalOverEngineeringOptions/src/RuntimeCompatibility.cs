/*
 * Detects whether the game is running under Wine by looking for a Wine-only export in ntdll, and
 * caches the answer for the life of the process.
 */
using System;
using System.Runtime.InteropServices;

namespace KerbalOverEngineering.Options
{
    public static class RuntimeCompatibility
    {
        private static bool? wine;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        // ntdll exports this marker on Wine, and exports stay safe to probe on Windows.
        public static bool IsWine
        {
            get
            {
                // The probe runs only once; later reads return the cached value.
                if (wine.HasValue) return wine.Value;
                bool found = false;
                // The probe runs only on Win32NT; any other platform reports false.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // Any exception from the native calls is swallowed, leaving the answer false.
                    try { IntPtr module = GetModuleHandleW("ntdll.dll"); found = module != IntPtr.Zero && GetProcAddress(module, "wine_get_version") != IntPtr.Zero; }
                    catch { }
                }
                wine = found;
                return found;
            }
        }

        public static string Description
        {
            // Under Wine this returns a fixed note; otherwise it returns the platform enum's name.
            get { return IsWine ? "Wine/Proton experimental; individual API probes required" : Environment.OSVersion.Platform.ToString(); }
        }
    }
}
