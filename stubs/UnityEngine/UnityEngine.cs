// Stand-in for the Unity engine (UnityEngine), which these machines lack: only the members that the
// scripts in src/ use, plus the few a host (player/) needs to press keys, set the data folder and see
// Application.Quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// The scripts' base class. Start, Update and OnDestroy are the scripts' own private methods,
    /// called by the host as Unity's player loop would.
    /// </summary>
    public class MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    /// <summary>
    /// Log goes to standard output, LogWarning and LogError to standard error.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message)        { Console.Out.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine(message); }
        public static void LogError(object message)   { Console.Error.WriteLine(message); }
    }

    public static class JsonUtility
    {
        // Public fields are read, and names are matched exactly, as Unity maps them.
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }
    }

    public static class Mathf
    {
        public static int   RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Sqrt(float f)       { return (float)Math.Sqrt(f); }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color red  { get { return new Color(1, 0, 0, 1); } }
        public static Color blue { get { return new Color(0, 0, 1, 1); } }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }
    }

    public class Texture
    {
        public int width  { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 }

    /// <summary>
    /// Keeps its pixels in memory, row by row from the bottom left (index y * width + x).
    /// </summary>
    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width  = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public Color[] GetPixels()                  { return (Color[])pixels.Clone(); }
        public void SetPixels(Color[] colors)       { colors.CopyTo(pixels, 0); }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        // Nothing to upload: there is no GPU.
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width  = width;
            this.height = height;
        }
    }

    public static class Screen
    {
        public static int width  { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public enum KeyCode { Escape, F1, F2 }

    public static class Input
    {
        /// <summary>
        /// Set by the host: the keys pressed in the current frame.
        /// </summary>
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
    }

    public static class Application
    {
        /// <summary>
        /// Set by the host; the folder Data under the current directory, so the scripts' result
        /// folder is ./result.
        /// </summary>
        public static string dataPath = Path.Combine(Directory.GetCurrentDirectory(), "Data");

        /// <summary>
        /// Read by the host, which ends the run once it is true.
        /// </summary>
        public static bool quitRequested;

        public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets"); } }
        public static bool   isEditor            { get { return false; } }

        public static void Quit() { quitRequested = true; }
    }
}
