/*
 * Gathers successful terrain strokes into bursts, each a world rectangle covering the squares the
 * game dirties, and refreshes the excluded vegetation under each burst once. OnStroke merges a
 * stroke into the open burst, or into the held burst while a bulldozer grid run covers its point.
 * Tick runs each frame: it closes the open burst once the frame number moves on, refreshes closed
 * bursts, and refreshes the held burst after the run stops. The burst slots and the cached node
 * spacing are shared static state that Reset clears.
 */
using System;
using SSSGame;
using SSSGame.Vegetation;
using UnityEngine;

namespace AskaTidyTerrain;

// Repaints the excluded mask at the END of a burst of terrain strokes.
static class BurstRefresh
{
    // Strokes of one burst, merged into one world-space rectangle.
    struct FrameStrokes
    {
        /// <summary>
        /// Frame of the latest stroke merged in; a burst counts as finished once Time.frameCount
        /// differs from it.
        /// </summary>
        public int Frame;
        public int Count;
        public float XMin;
        public float ZMin;
        public float XMax;
        public float ZMax;
    }

    static FrameStrokes _open;
    static FrameStrokes _closed;
    static FrameStrokes _held;
    /// <summary>
    /// Grid node spacing, read from the active tile size on the first successful stroke; zero means
    /// not yet read.
    /// </summary>
    static float _nodeSpacing;

    internal static void OnStroke(HeightmapTool tool, TerraformingToolResult result, float width,
        float height, float blend, Vector3 position, float rotation)
    {
        if (result != TerraformingToolResult.Succeeded || !Plugin.ConfigEnabled.Value)
            return;
        if (_nodeSpacing <= 0f)
            _nodeSpacing = tool._terrainSurfaceManager.GetActiveTileSize();

        var frame = Time.frameCount;
        // Example: width 4, height 2, blend 1, rotation 0 and spacing 1 give a 6 by 4 extent, then
        // max(6, 4) + 3 = 9 nodes, so the square is 9 wide and half is 4.5.
        var half = DirtySide(width, height, blend, rotation, _nodeSpacing) * 0.5f;
        var footprint = new FrameStrokes {
            Frame = frame,
            Count = 1,
            XMin = position.x - half,
            ZMin = position.z - half,
            XMax = position.x + half,
            ZMax = position.z + half,
        };
        // While the bulldozer's grid write runs, its strokes are held to the run's end.
        if (BulldozerService.GridRunCovers(position.x, position.z))
        {
            Merge(ref _held, footprint);
            return;
        }
        // A new frame's strokes close the open burst.
        if (_open.Count > 0 && _open.Frame != frame)
        {
            _closed = _open;
            _open = default;
        }
        Merge(ref _open, footprint);
    }

    // Side of the square the game dirties for one stroke: the rotated brush extent in grid nodes,
    // plus the extra nodes around it.
    static float DirtySide(float width, float height, float blend, float rotation, float spacing)
    {
        var radians = rotation * Mathf.Deg2Rad;
        var cos = Math.Abs(Mathf.Cos(radians));
        var sin = Math.Abs(Mathf.Sin(radians));
        var fullWidth = width + 2f * blend;
        var fullHeight = height + 2f * blend;
        return (Math.Max(Nodes(fullWidth * cos + fullHeight * sin, spacing),
            Nodes(fullWidth * sin + fullHeight * cos, spacing)) + 1 + 2) * spacing;
    }

    /// <summary>
    /// Midpoints round away from zero, so an extent of 2.5 spacings counts as 3 nodes.
    /// </summary>
    static int Nodes(float extent, float spacing) =>
        (int)Math.Round(extent / spacing, MidpointRounding.AwayFromZero);

    // Per-frame bookkeeping.
    internal static void Tick()
    {
        // The open burst closes once a later frame starts.
        if (_open.Count > 0 && _open.Frame != Time.frameCount)
        {
            _closed = _open;
            _open = default;
        }
        if (_closed.Count > 0)
        {
            Refresh(_closed);
            _closed = default;
        }
        // A held run's strokes refresh at the run's end.
        if (_held.Count > 0 && !BulldozerService.Running)
        {
            Refresh(_held);
            _held = default;
        }
    }

    static void Refresh(FrameStrokes applied)
    {
        // The rectangle maps world X to its x and world Z to its y.
        var region = new Rect(applied.XMin, applied.ZMin,
            applied.XMax - applied.XMin, applied.ZMax - applied.ZMin);
        try
        {
            // Every burst, of one stroke or more, reaches the vegetation addon; a missing addon
            // instance skips the refresh.
            var vfx = VegetationVFXAddon.Instance;
            if (vfx != null)
                vfx.UpdateExcludedItems(region);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] burst refresh: refreshing the vegetation under {applied.Count} strokes threw: {ex}");
        }
    }

    static void Merge(ref FrameStrokes into, FrameStrokes strokes)
    {
        if (strokes.Count == 0)
            return;
        // An empty target takes the incoming strokes as they are, so a default rectangle of zeros
        // never widens the bounds.
        if (into.Count == 0)
        {
            into = strokes;
            return;
        }
        into.Frame = strokes.Frame;
        into.Count += strokes.Count;
        into.XMin = Math.Min(into.XMin, strokes.XMin);
        into.ZMin = Math.Min(into.ZMin, strokes.ZMin);
        into.XMax = Math.Max(into.XMax, strokes.XMax);
        into.ZMax = Math.Max(into.ZMax, strokes.ZMax);
    }

    internal static void Reset()
    {
        _open = default;
        _closed = default;
        _held = default;
        _nodeSpacing = 0f;
    }
}
