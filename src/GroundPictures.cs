/*
 * Builds and caches one sprite per terrain layer for the ground options. Of(Surface) maps a
 * surface to a layer and a tuft flag, and the inner Of returns a cached sprite or calls Create.
 * Create finds the loaded layer config and copies one slice and mip of the layer's diffuse texture
 * array into a 2D texture. It then blits that through a temporary render texture to read back
 * plain RGB pixels, boosts their colour, optionally paints grass tufts, and wraps the result in a
 * sprite. A failure returns null and is tried again on the next call, but only the first failure
 * is logged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace AskaTidyTerrain;

/// <summary>
/// A picture for terrain that has no authored icon.
/// <para>Without a picture, every ground option on the Quick Actions wheel would show the same entry
/// icon, so the player could not tell the options apart.</para>
/// <para>Each option's picture is read from its own layer's diffuse texture array in the terrain's
/// material layer config. The layer is resolved by index, so the label and the texture cannot
/// disagree.</para>
/// </summary>
internal static class GroundPictures
{
    private const string Tag = "[TidyTerrain][ground-pictures]";
    private const string LayerConfig = "TerrainForest_MaterialLayerConfig";

    // The largest mip width the picture is read from.
    private const int PictureSize = 256;

    // Raises the saturation and the brightness of the ground texture so it reads on a small cell.
    private const float Saturation = 1.5f;
    private const float Brightness = 1.1f;

    /// <summary>The four option layers, by index into the material layer config.</summary>
    internal const int GrassLayer = 1;
    internal const int DirtLayer = 4;
    internal const int PathLayer = 5;
    internal const int RoadLayer = 8;

    // The Natural ground picture carries grass tufts. The picture is cached per layer and flags.
    private const int TuftCount = 34;
    private const int BladesPerTuft = 5;
    private const int TuftSeed = 7;

    /// <summary>
    /// Holds successful pictures only. A failed build stores nothing, so the next request for that
    /// layer builds again, and a picture can appear once the layer config has loaded.
    /// </summary>
    private static readonly Dictionary<(int layer, bool tufts), Sprite> Sprites = new();
    /// <summary>
    /// Set by the first failure and never cleared, so at most one error is logged for the life of
    /// the process.
    /// </summary>
    private static bool _failureLogged;

    /// <summary>The picture for a picker entry, or null when none could be built.</summary>
    internal static Sprite Of(Surface surface)
    {
        // Natural and Bare both resolve to the grass layer but differ in the tuft flag, so they
        // are two cache entries. LayerOf runs before the inner overload's try block, so an unknown
        // surface's exception reaches the caller instead of being logged.
        return Of(LayerOf(surface), surface == Surface.Natural);
    }

    /// <summary>One layer's picture, built and uploaded on first use.</summary>
    private static Sprite Of(int layerIndex, bool tufts)
    {
        // The null check uses Unity's comparison, so a cached sprite whose native object was
        // destroyed counts as missing and is rebuilt.
        if (Sprites.TryGetValue((layerIndex, tufts), out var cached) && cached != null)
        {
            return cached;
        }
        try
        {
            var sprite = Create(layerIndex, tufts, out var failure);
            if (sprite == null)
            {
                LogFailure($"layer={layerIndex} has no picture: {failure}");
                return null;
            }
            Sprites[(layerIndex, tufts)] = sprite;
            return sprite;
        }
        catch (Exception error)
        {
            LogFailure($"layer={layerIndex} picture threw={error.GetType().Name} msg={error.Message}");
            return null;
        }
    }

    /// <summary>
    /// The material layer that pictures one surface. Natural and Bare share the grass layer.
    /// </summary>
    private static int LayerOf(Surface surface)
    {
        return surface switch
        {
            Surface.Dirt => DirtLayer,
            Surface.Natural or Surface.Bare => GrassLayer,
            Surface.Path => PathLayer,
            Surface.Road => RoadLayer,
            _ => throw new ArgumentOutOfRangeException(nameof(surface), surface, null),
        };
    }

    private static Sprite Create(int layerIndex, bool tufts, out string failure)
    {
        var config = FindConfig();
        if (config == null)
        {
            failure = $"no {LayerConfig} loaded";
            return null;
        }
        var layers = config.layers;
        // A missing list, an out-of-range index and an empty slot all end in the same failure
        // message rather than an exception.
        if (layers == null || layerIndex < 0 || layerIndex >= layers.Count || layers[layerIndex] == null)
        {
            failure = $"{LayerConfig} has no layer {layerIndex}";
            return null;
        }

        var layer = layers[layerIndex];
        var array = config.GetDiffuseTextureArray(layer.arrayIndex);
        if (array == null || layer.slice < 0 || layer.slice >= array.depth)
        {
            failure = $"layer {layerIndex} names array {layer.arrayIndex} slice {layer.slice}, " +
                      "which does not exist";
            return null;
        }

        // The first mip no wider than the picture size, or the smallest mip there is.
        var mip = 0;
        while (mip + 1 < array.mipmapCount && (array.width >> mip) > PictureSize) mip++;
        // Example: a 2048-wide array with full mips steps through 2048, 1024 and 512 to mip 3,
        // where 256 is no longer wider than the limit. With only two mips it stops at mip 1 and
        // 1024. Max keeps a side at one pixel when a non-square array's shorter side shifts to
        // zero.
        var width = Math.Max(1, array.width >> mip);
        var height = Math.Max(1, array.height >> mip);

        // The slice and mip copy to a 2D texture of the same format, which is then blitted to a
        // render texture and read back into a readable texture.
        var view = new Texture2D(width, height, array.graphicsFormat, TextureCreationFlags.None);
        // CopyTexture copies raw texels, which is why the view was created in the array's own
        // graphics format. This copies element layer.slice at the chosen mip into the view's only
        // element and mip.
        Graphics.CopyTexture(array, layer.slice, mip, view, 0, 0);

        // Blitting into an 8-bit sRGB target turns whatever format the array uses into plain
        // colour values that ReadPixels can read.
        var staging = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        // ReadPixels reads from the active render texture, so the current one is saved here and
        // restored right after the read.
        var previous = RenderTexture.active;
        Graphics.Blit(view, staging);
        RenderTexture.active = staging;

        // RGB24 has no alpha. Vivid writes full alpha anyway, so the picture is always opaque.
        var decoded = new Texture2D(width, height, TextureFormat.RGB24, false);
        decoded.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
        RenderTexture.active = previous;
        // Only the decoded texture lives on: the temporary render texture goes back to Unity's
        // pool and the intermediate view is destroyed.
        RenderTexture.ReleaseTemporary(staging);
        UnityEngine.Object.Destroy(view);

        var pixels = decoded.GetPixels32();
        var shaped = new Color32[pixels.Length];
        // Every pixel is recoloured before tufts are drawn, so tuft colours are painted exactly as
        // given and not boosted.
        for (var i = 0; i < shaped.Length; i++) shaped[i] = Vivid(pixels[i]);
        if (tufts) DrawTufts(shaped, width, height);

        decoded.SetPixels32(shaped);
        // makeNoLongerReadable drops the CPU copy after upload, so these pixels cannot be read
        // back from the texture later.
        decoded.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        decoded.name = $"TidyTerrain_GroundPicture_{layerIndex}{(tufts ? "_Tufts" : string.Empty)}";
        // Keeps the texture through unused-asset unloads, in step with the static cache that holds
        // the sprite built on it.
        decoded.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var sprite = Sprite.Create(decoded, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
        sprite.name = decoded.name;
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;

        failure = null;
        Plugin.Log.LogInfo($"{Tag} picture layer={layerIndex} array={array.name} slice={layer.slice} " +
                           $"mip={mip} size={width}x{height} format={decoded.format}");
        return sprite;
    }

    private static void DrawTufts(Color32[] pixels, int width, int height)
    {
        // Fixed seed: the picture is one shared cached texture, and a deterministic tuft pattern
        // keeps it identical across runs.
        var rng = new System.Random(TuftSeed);
        // Sizes are set for a 256-pixel picture. A 128-wide mip gives scale 0.5, so blades are 14
        // to 29 pixels long instead of 28 to 58.
        var scale = width / (float)PictureSize;
        for (var tuft = 0; tuft < TuftCount; tuft++)
        {
            var x = (float)rng.NextDouble() * width;
            // GetPixels32 rows run from the bottom, so roots fall in the lower 85% of the height
            // and blades grow upward.
            var y = (float)rng.NextDouble() * height * 0.85f;
            for (var blade = 0; blade < BladesPerTuft; blade++)
            {
                // Every blade draws from the one generator, so the pattern stays the same only
                // while TuftCount, BladesPerTuft and the order of draws stay unchanged.
                var lean = ((float)rng.NextDouble() - 0.5f) * 0.9f;
                var length = (28f + (float)rng.NextDouble() * 30f) * scale;
                var shade = (float)rng.NextDouble();
                var dark = new Color32((byte)(30 + shade * 20), (byte)(95 + shade * 40), 20, 255);
                var light = new Color32((byte)(120 + shade * 40), (byte)(200 + shade * 40), 50, 255);
                // Blades fan out around the tuft root: blade minus two gives -2 to 2, which is -6
                // to 6 pixels at scale 1.
                DrawBlade(pixels, width, height, x + (blade - (BladesPerTuft / 2)) * 3f * scale, y,
                    lean, length, 4.5f * scale, dark, light);
            }
        }
    }

    /// <summary>
    /// One blade: the root at (<paramref name="x0"/>, <paramref name="y0"/>), the tip leaning
    /// <paramref name="lean"/> of <paramref name="length"/> pixels off vertical, and a width
    /// tapering from <paramref name="baseWidth"/> toward half a pixel.
    /// </summary>
    private static void DrawBlade(Color32[] pixels, int width, int height, float x0, float y0,
        float lean, float length, float baseWidth, Color32 dark, Color32 light)
    {
        // One row per pixel of length, with at least one step. Step 0 is the root and step equal
        // to steps is the tip.
        var steps = Math.Max(1, (int)length);
        for (var step = 0; step <= steps; step++)
        {
            var along = step / (float)steps;
            // The sideways offset grows with the square of progress, so the blade leaves the root
            // upright and curves. With length 40 and lean 0.3, the tip lands 12 pixels over and 40
            // up.
            var x = x0 + lean * length * along * along;
            var y = y0 + length * along;
            // Starts at half of baseWidth and shrinks linearly, but never below half a pixel.
            var halfWidth = Math.Max(0.5f, baseWidth * (1f - along) * 0.5f);
            var colour = Color32.Lerp(dark, light, along);
            for (var column = (int)(x - halfWidth); column <= (int)(x + halfWidth); column++)
            {
                // Each step paints one row across a run of columns. Texels outside the
                // picture are skipped rather than wrapped.
                var row = (int)y;
                if (column >= 0 && column < width && row >= 0 && row < height)
                {
                    pixels[row * width + column] = colour;
                }
            }
        }
    }

    /// <summary>Stretches one colour's saturation away from its own luminance, then raises it.</summary>
    private static Color32 Vivid(Color32 c)
    {
        // Weighted luminance on 0 to 255 channel values, using the Rec. 601 weights.
        var luma = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
        return new Color32(Channel(luma, c.r), Channel(luma, c.g), Channel(luma, c.b), 255);
    }

    private static byte Channel(float luma, byte value)
    {
        // Example: luma 100 and channel 120 give 100 + 20 × 1.5 = 130, and times 1.1 that is 143;
        // the added 0.5 rounds the truncating cast. Luma 200 and channel 250 give 302.5, which is
        // clamped to 255.
        var channel = ((luma + ((value - luma) * Saturation)) * Brightness) + 0.5f;
        return (byte)Math.Clamp((int)channel, 0, 255);
    }

    private static TerrainMaterialLayerConfig FindConfig()
    {
        // FindObjectsOfTypeAll also returns loaded assets that no scene object uses. The first one
        // with the exact name wins. Before that config is loaded the result is null, so Create
        // fails and a later call retries.
        foreach (var found in Resources.FindObjectsOfTypeAll<TerrainMaterialLayerConfig>())
        {
            if (found != null && found.name == LayerConfig)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>The picture is an enhancement for option labels the player already reads, so a
    /// missing one is reported once and the wheel falls back to the entry's own icon.</summary>
    private static void LogFailure(string message)
    {
        if (!_failureLogged)
        {
            _failureLogged = true;
            Plugin.Log.LogError($"{Tag} {message}; the wheel shows the entry's icon for every option without a picture");
        }
    }
}
