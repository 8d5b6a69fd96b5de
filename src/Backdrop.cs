using System;
using UnityEngine;

namespace RunCard;

/// <summary>
/// Paints the card's backdrop procedurally from the accent colour. The noise is seeded, so the same
/// accent always gives the same picture.
/// </summary>
internal static class Backdrop {
    /// <summary>
    /// The texture is always 600x338 whatever cardW and cardH are; the card size only scales the
    /// geometry below, which is laid out in card pixels.
    /// </summary>
    public static Texture2D Build(Color accent, int cardW, int cardH) {
        var pixels = new Color32[600 * 338];
        // A fixed seed and a fixed pixel order give the same dither on every call.
        var rng = new System.Random(7);

        var tr = accent.r * 255f;
        var tg = accent.g * 255f;
        var tb = accent.b * 255f;
        var aspect = (float)cardW / cardH;

        // Bluer accents earn a stronger tint in the haze and the wall panel.
        var coolness = Mathf.Clamp01(0.5f + (accent.b - Mathf.Max(accent.r, accent.g)) * 1.2f);
        // Boost runs 0.45 to 1. A pure red accent gives coolness 0 and boost 0.45; pure blue gives
        // coolness 1 and boost 1.
        var boost = Mathf.Lerp(0.45f, 1.00f, coolness);
        var hazeStr = 0.22f * boost;
        var mistStr = 0.16f * boost;
        var wallStr = 0.20f * boost;

        for (int y = 0; y < 338; y++) {
            var vDn = y / 337f;                                // 0 top .. 1 bottom
            // Texture rows start at the bottom, so the top row (y = 0) is stored last.
            var row = (337 - y) * 600;
            for (int x = 0; x < 600; x++) {
                var u = x / 599f;
                var px = u * cardW;
                var py = vDn * cardH;

                // Graduated dark field: near-black bottom rising to a cool navy top.
                var r = Mathf.Lerp(21f, 8f, vDn);
                var g = Mathf.Lerp(27f, 10f, vDn);
                var b = Mathf.Lerp(42f, 17f, vDn);

                // Ellipse haze, tinted with the accent.
                var dx = (u - 0.1f) * aspect;
                var dy = vDn - 0.22f;
                var haze = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) / 0.95f);
                haze *= haze;
                r += tr * haze * hazeStr;
                g += tg * haze * hazeStr;
                b += tb * haze * hazeStr;

                // Slanted wall panel on the left, with an accent hairline along its edge.
                var wallX = 322f - 46f * vDn;
                var wall = Mathf.Clamp01((wallX - px) / 2f + 0.5f);
                var wallSoft = 1f - 0.45f * vDn;
                var wr = (tr * mistStr + 14f) * wallSoft + tr * haze * wallStr;
                var wg = (tg * mistStr + 18f) * wallSoft + tg * haze * wallStr;
                var wb = (tb * mistStr + 30f) * wallSoft + tb * haze * wallStr;
                r = Mathf.Lerp(r, wr, wall);
                g = Mathf.Lerp(g, wg, wall);
                b = Mathf.Lerp(b, wb, wall);

                // Peaks at 0.75 on the edge and fades to 0 at 2.2 card pixels away.
                var hair = Mathf.Clamp01(1f - Mathf.Abs(px - wallX) / 2.2f) * 0.75f;
                r += tr * hair;
                g += tg * hair;
                b += tb * hair;

                // Two faint concentric rings, kept off the wall panel.
                var sdx = px - 1235f;
                var sdy = py - 800f;
                var rad = Mathf.Sqrt(sdx * sdx + sdy * sdy);
                var rings = (Mathf.Clamp01(1f - Mathf.Abs(rad - 430f) / 1.6f) * 0.05f
                            + Mathf.Clamp01(1f - Mathf.Abs(rad - 560f) / 1.6f) * 0.032f)
                           * (1f - wall) * 255f;
                r += rings;
                g += rings;
                b += rings;

                // A vignette darkening toward the edges.
                var nx = (u - 0.5f) * 2f;
                var ny = (vDn - 0.5f) * 2f;
                // Shade is 1 at the centre, 0.85 at mid-edges and 0.7 in the corners.
                var shade = 1f - 0.30f * (nx * nx * 0.5f + ny * ny * 0.5f);

                // Dither noise against banding.
                var noise = (float)(rng.NextDouble() * 2.4 - 1.2);
                r = r * shade + noise;
                g = g * shade + noise;
                b = b * shade + noise;

                pixels[row + x] = new Color32(ToByte(r), ToByte(g), ToByte(b), 255);
            }
        }

        var tex = new Texture2D(600, 338, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Overshoot from the added layers saturates at 0 or 255 instead of wrapping.
    /// </summary>
    private static byte ToByte(float value) => (byte)Mathf.Clamp(Mathf.RoundToInt(value), 0, 255);
}
