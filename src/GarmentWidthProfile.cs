namespace MikuGlider;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The skirt's half width (largest |x|) by height, in the mesh's own space. Vertices are
/// gathered into evenly spaced height samples about 0.02 apart, from Bottom to Top.
/// </summary>
internal sealed class GarmentWidthProfile
{
    private const float SampleSpacing = 0.02f;
    private readonly float[] heights;
    private readonly float[] widths;
    internal float Top { get; }
    internal float Bottom { get; }
    private GarmentWidthProfile(float bottom, float top, float[] heights, float[] widths)
    {
        Bottom = bottom;
        Top = top;
        this.heights = heights;
        this.widths = widths;
    }
    internal static GarmentWidthProfile ForMesh(Mesh skirt)
    {
        var vertices = skirt != null ? skirt.vertices : null;
        // Without vertices the profile is a zero-width point at height 0.
        if (vertices == null || vertices.Length == 0) return new GarmentWidthProfile(0f, 0f, new[] { 0f }, new[] { 0f });
        float bottom = vertices[0].y, top = vertices[0].y;
        foreach (var vertex in vertices) { bottom = Mathf.Min(bottom, vertex.y); top = Mathf.Max(top, vertex.y); }
        var count = Mathf.Max(1, Mathf.FloorToInt((top - bottom) / SampleSpacing + 0.5f));
        var spacing = (top - bottom) / count;
        var measured = new float[count + 1];
        var found = new bool[count + 1];
        foreach (var vertex in vertices)
        {
            // Each vertex counts towards its nearest sample height.
            var sample = spacing > 0f ? Mathf.Clamp(Mathf.FloorToInt((vertex.y - bottom) / spacing + 0.5f), 0, count) : 0;
            measured[sample] = Mathf.Max(measured[sample], Mathf.Abs(vertex.x));
            found[sample] = true;
        }
        // Samples no vertex reached are left out; AtHeight interpolates across them.
        var heights = new List<float>();
        var widths = new List<float>();
        for (var sample = 0; sample <= count; sample++)
        {
            if (!found[sample]) continue;
            heights.Add(sample == count ? top : bottom + sample * spacing);
            widths.Add(measured[sample]);
        }
        return new GarmentWidthProfile(bottom, top, heights.ToArray(), widths.ToArray());
    }
    internal float AtHeight(float y)
    {
        if (y <= heights[0]) return widths[0];
        var last = heights.Length - 1;
        if (y >= heights[last]) return widths[last];
        var upper = 1;
        while (heights[upper] < y) upper++;
        return Mathf.Lerp(widths[upper - 1], widths[upper], Mathf.InverseLerp(heights[upper - 1], heights[upper], y));
    }
}
