/*
 * Reports whether the NVIDIA Optical Flow runtime can be loaded on this machine, returning null on
 * success or a message that can be shown as the reason.
 */
using System;
using System.Runtime.InteropServices;

namespace KerbalOverEngineering.Options
{
    public static class HardwareProbe
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string name);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);

        /// <summary>Null when the NVIDIA Optical Flow runtime loads, else the reason.</summary>
        public static string OpticalFlow()
        {
            IntPtr module = LoadLibraryW("nvofapi64.dll");
            if (module == IntPtr.Zero) return "NVIDIA Optical Flow runtime nvofapi64.dll is missing";
            // The module is loaded only to prove it is there, so its handle is released at once
            // and never kept.
            FreeLibrary(module);
            return null;
        }
    }
}
