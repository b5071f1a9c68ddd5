// Stand-in for the parts of the Unity engine (UnityEngine.dll) that are no object model: textures kept in
// memory, a machine with no GPU, the log written to the console, and JsonUtility handed on to Newtonsoft.Json.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Object
    {
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] colors) { pixels = colors; }
        public void Apply() { }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
        public static bool supportsComputeShaders { get { return false; } }
        public static int graphicsDeviceVendorID { get { return 0; } }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[LOG] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[WRN] " + message); }
        public static void LogError(object message) { Console.WriteLine("[ERR] " + message); }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Text that is not JSON throws ArgumentException; a value of the wrong kind leaves its field at the
        /// default.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            try { JToken.Parse(json); }
            catch (JsonReaderException exception) { throw new ArgumentException("JSON parse error: " + exception.Message); }
            return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { Error = (sender, args) => args.ErrorContext.Handled = true });
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
}
