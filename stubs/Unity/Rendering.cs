// Stand-in for the Unity engine's materials and textures: a Material keeps its colours, floats and
// textures by property id; a Texture2D keeps its pixel bytes. Nothing is drawn.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
        public Shader(string name) { this.name = name; }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        /// <summary>
        /// Returns true only once a value has been set, whereas Unity answers whether the
        /// material's shader declares the property.
        /// </summary>
        public bool HasProperty(int id) => values.ContainsKey(id);
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void SetColor(int id, Color color) => values[id] = color;
        public float GetFloat(int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetFloat(int id, float value) => values[id] = value;
        public Texture GetTexture(int id) => values.TryGetValue(id, out object v) ? v as Texture : null;
        public void SetTexture(int id, Texture texture) => values[id] = texture;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal byte[] Pixels;
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// format, mipChain and linear are ignored, and every texture holds four bytes per pixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            Pixels = new byte[width * height * 4];
        }

        public bool isReadable { get; private set; } = true;

        public void SetPixelData(byte[] data, int mipLevel) => Pixels = (byte[])data.Clone();

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            return new NativeArray<T>((T[])Pixels.Clone());
        }

        /// <summary>
        /// There is no bounds handling here, whereas Unity clamps or repeats out-of-range
        /// coordinates by wrap mode.
        /// </summary>
        public Color32 GetPixel32(int x, int y)
        {
            int i = (y * width + x) * 4;
            return new Color32(Pixels[i], Pixels[i + 1], Pixels[i + 2], Pixels[i + 3]);
        }

        /// <summary>
        /// The rectangle and destination offsets are ignored: bytes are copied from the start of
        /// the active texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture from = RenderTexture.active;
            if (from == null) throw new InvalidOperationException("No active render texture.");
            Array.Copy(from.Pixels, Pixels, Math.Min(from.Pixels.Length, Pixels.Length));
        }

        /// <summary>
        /// Only the readable flag changes, whereas Unity also uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new byte[width * height * 4];
        }

        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled by nearest texel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source.Pixels == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    Array.Copy(source.Pixels, (sy * source.width + sx) * 4, dest.Pixels, (y * dest.width + x) * 4, 4);
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, name = texture != null ? texture.name : "" };
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;
        public NativeArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T[] ToArray() => (T[])items.Clone();
    }
}
