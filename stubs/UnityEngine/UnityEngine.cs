// Stand-in for Unity's engine and renderer, which can't run outside Unity.
// It holds only the members that UnityExtensions.Save (and its tests) call, with Unity's signatures,
// so the library compiles against the real engine unchanged. Its "renderer" fills a camera's
// target texture with the camera's background colour.
using System;
using System.Text.Json;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Min(int a, int b) => a < b ? a : b;
    }

    public static class JsonUtility
    {
        private static JsonSerializerOptions Options(bool prettyPrint) =>
            new JsonSerializerOptions { IncludeFields = true, WriteIndented = prettyPrint };

        public static string ToJson(object obj, bool prettyPrint) =>
            JsonSerializer.Serialize(obj, obj.GetType(), Options(prettyPrint));

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options(false));
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public enum TextureFormat
    {
        RGB24 = 3
    }

    public class Object
    {
        /// <summary>
        /// The stand-in has no native object to free; the garbage collector takes it.
        /// </summary>
        public static void Destroy(Object obj) { }
    }

    /// <summary>
    /// Pixels are kept as RGB24 bytes, row by row from the bottom.
    /// </summary>
    public class RenderTexture : Object
    {
        public static RenderTexture active { get; set; }

        internal readonly int width, height;
        internal readonly byte[] pixels;

        private RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 3];
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public class Camera : Object
    {
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; }

        public void Render()
        {
            if (targetTexture == null) return;
            var c = backgroundColor;
            var rgb = new[] { ToByte(c.r), ToByte(c.g), ToByte(c.b) };
            for (int i = 0; i < targetTexture.pixels.Length; i++)
                targetTexture.pixels[i] = rgb[i % 3];
        }

        private static byte ToByte(float value) => (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255);
    }

    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        private byte[] _data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _data = new byte[width * height * 3];
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                Array.Copy(from.pixels, (((int)source.y + y) * from.width + (int)source.x) * 3,
                    _data, ((destY + y) * width + destX) * 3, (int)source.width * 3);
        }

        public void Apply() { }

        public byte[] GetRawTextureData() => (byte[])_data.Clone();

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < _data.Length) throw new ArgumentException("Not enough data provided.");
            _data = (byte[])data.Clone();
        }
    }
}
