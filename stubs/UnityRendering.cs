// Stand-in for Unity's textures, render textures, Graphics, sprites, the UI canvas group, the
// experimental rendering formats and the Input System's actions. Textures keep their pixels, so
// what is copied, blitted and read back is real pixel data.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// Unlike Unity, this stub fixes the format to RGBA32 whatever graphics format is passed.
    /// </summary>
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, RGBA_DXT5_SRGB = 100 }
    public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT5 = 12 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public abstract class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public GraphicsFormat graphicsFormat { get; protected set; }

        /// <summary>The pixels of one element at one mip, bottom row first.</summary>
        internal abstract Color32[] Pixels(int element, int mip);
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = format;
            this.format = TextureFormat.RGBA32;
            _pixels = new Color32[width * height];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            // Unlike Unity, this stub fixes the graphics format whatever textureFormat is given,
            // and it ignores mipChain, so the texture has one level.
            graphicsFormat = GraphicsFormat.R8G8B8A8_SRGB;
            _pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }

        internal override Color32[] Pixels(int element, int mip) => _pixels;

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();

        /// <summary>Reads a block of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active render texture");
            var src = from.Pixels(0, 0);
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        _pixels[dy * width + dx] = src[sy * from.width + sx];
                }
        }

        /// <summary>Uploads the pixels; the stand-in keeps them where they are.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Texture2DArray : Texture
    {
        private readonly Dictionary<(int element, int mip), Color32[]> _pixels = new();

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            // Unlike Unity, this stub fixes the graphics format to DXT5 sRGB whatever
            // textureFormat is passed; only the mip count follows mipChain.
            graphicsFormat = GraphicsFormat.RGBA_DXT5_SRGB;
            mipmapCount = mipChain ? (int)Math.Log2(Math.Max(width, height)) + 1 : 1;
        }

        public int depth { get; }
        public int mipmapCount { get; }

        internal override Color32[] Pixels(int element, int mip)
        {
            if (!_pixels.TryGetValue((element, mip), out var pixels))
                _pixels[(element, mip)] = pixels = new Color32[Math.Max(1, width >> mip) * Math.Max(1, height >> mip)];
            return pixels;
        }

        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel) =>
            Array.Copy(colors, Pixels(arrayElement, miplevel), colors.Length);
    }

    public sealed class RenderTexture : Texture
    {
        private readonly Color32[] _pixels;

        private RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        internal override Color32[] Pixels(int element, int mip) => _pixels;

        /// <summary>
        /// Unlike Unity, this stub ignores the depth buffer, format and read-write arguments, and
        /// it creates a new texture on every call instead of reusing one from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies one element and mip of a texture into one of another, texel for texel.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            var from = src.Pixels(srcElement, srcMip);
            var to = dst.Pixels(dstElement, dstMip);
            if (from.Length != to.Length) throw new ArgumentException("CopyTexture needs regions of the same size");
            Array.Copy(from, to, from.Length);
        }

        /// <summary>Draws the source into the render texture, nearest texel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            var from = source.Pixels(0, 0);
            var to = dest.Pixels(0, 0);
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    to[y * dest.width + x] = from[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Unlike Unity, this stub ignores the pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputAction : Il2CppSystem.Object
    {
        private int _performedFrame = -1;

        /// <summary>The host's input: the action counts as performed in the next frame that runs.</summary>
        public void Perform() => _performedFrame = Time.frameCount + 1;

        public bool WasPerformedThisFrame() => _performedFrame == Time.frameCount;
    }
}

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}

namespace Unity.Collections
{
    /// <summary>A native list as IL2CPP hands it over: a reference that may be null.</summary>
    public sealed class NativeList<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Length => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T value) => _items.Add(value);
    }
}

namespace Fusion
{
    /// <summary>A networked behaviour; the host decides whether this peer holds its state authority.</summary>
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool HasStateAuthority { get; set; } = true;
    }
}
