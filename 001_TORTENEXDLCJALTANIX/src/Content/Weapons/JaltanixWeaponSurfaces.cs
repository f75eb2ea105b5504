/*
 * Builds and caches a matte material textured with a point-filtered atlas of 16 color columns by 4
 * shade rows of 64-pixel noisy tiles, plus a matching metallic and gloss map. Project flattens a
 * point onto the plane its normal faces most, and PixelUV maps that 2D point into one tile, so a
 * mesh picks its color and shade through its UVs alone.
 */
using System;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

internal static class JaltanixWeaponSurfaces
{
    internal const int Columns = 16;
    internal const int Tile = 64;
    /// <summary>
    /// Eleven colors for sixteen columns: columns 11 to 15 reuse the last color through the
    /// Math.Min clamp in the atlas loop.
    /// </summary>
    internal static readonly Color[] Colors =
    {
        new Color(.170f,.185f,.205f), new Color(.250f,.270f,.290f), new Color(.400f,.420f,.430f),
        new Color(.300f,.170f,.085f), new Color(.210f,.107f,.049f), new Color(.380f,.235f,.120f),
        new Color(.042f,.049f,.056f), new Color(.520f,.430f,.270f), new Color(.130f,.145f,.155f),
        new Color(.075f,.083f,.090f), new Color(.050f,.057f,.061f)
    };
    private static Material finish;
    private static int Hash(int x, int y, int seed)
    {
        int h = x * 374761393 + y * 668265263 + seed * 144269;
        h = (h ^ (int)((uint)h >> 13)) * 1274126177; return (h ^ (int)((uint)h >> 16)) & 65535;
    }
    /// <summary>
    /// Maps the hash to -0.5..0.5, so the two base noise layers shift the light factor by at most
    /// ±0.16, and the coarse polymer layer adds up to ±0.09 more.
    /// </summary>
    private static float Grain(int x, int y, int seed) { return Hash(x, y, seed) / 65535f - .5f; }
    internal static Material Finish
    {
        get
        {
            // This is Unity's object truth test, so a destroyed material is rebuilt on the next
            // read.
            if (finish) return finish;
            finish = JaltanixHolographic.Matte("JALTANIX matte pixel steel, walnut and polymer", Color.white);
            var atlas = new Texture2D(Columns * Tile, 4 * Tile, TextureFormat.RGBA32, false)
            {
                name = "JALTANIX pixel surface atlas", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            var response = new Texture2D(Columns * Tile, 4 * Tile, TextureFormat.RGBA32, false, true)
            {
                name = "JALTANIX matte material response", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            for (int shade = 0; shade < 4; shade++)
            for (int column = 0; column < Columns; column++)
            for (int py = 0; py < Tile; py++)
            for (int px = 0; px < Tile; px++)
            {
                // Columns 3 to 5 are polymer, and column 6 plus columns 8 onward are the bottom
                // group. The response map puts metallic .22 in red only for columns in neither
                // group, and gloss .13, .1 or .23 in alpha.
                bool polymer = column >= 3 && column <= 5; bool bottom = column >= 8 || column == 6;
                float noise =
                    Grain(px, py, column + 3) * .13f + Grain(px/3, py/2, column + 17) * .19f;
                if (polymer) noise += Grain(px / 9, py / 2, column + 31) * .18f;
                float light = .9f + shade * .045f + noise;
                Color c = Colors[Math.Min(column, Colors.Length - 1)] * light;
                c.a = 1; atlas.SetPixel(column * Tile + px, shade * Tile + py, c);
                response.SetPixel(column * Tile + px, shade * Tile + py,
                    new Color(polymer || bottom ? 0 : .22f, 0, 0, polymer ? .13f : bottom ? .1f : .23f));
            }
            atlas.Apply(); response.Apply();
            finish.SetTexture("_BaseMap", atlas);
            finish.SetTexture("_MetallicGlossMap", response);
            finish.EnableKeyword("_METALLICSPECGLOSSMAP"); finish.SetFloat("_Smoothness", 1);
            return finish;
        }
    }
    internal static Vector2 Project(Vector3 p, Vector3 n)
    {
        Vector3 a = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
        if (a.x >= a.y && a.x >= a.z) return new Vector2(p.z, p.y);
        return a.y >= a.z ? new Vector2(p.z, p.x) : new Vector2(p.x, p.y);
    }
    internal static Vector2 PixelUV(int color, int shade, Vector2 point, Vector2 min, Vector2 size, float density)
    {
        // The scale caps the larger side of size at 60 pixels, and the 1.5 offset adds a margin,
        // so samples stay inside the 64-pixel tile; e.g. size (0.3, 0.1) at density 500 gives k =
        // 200, which puts the far corner at 61.5.
        float k = Mathf.Min(density, 60f / Mathf.Max(.001f, Mathf.Max(size.x,size.y)));
        Vector2 p = (point - min) * k + new Vector2(1.5f,1.5f);
        return new Vector2((color * Tile + p.x)/(Columns*Tile), (shade * Tile + p.y)/(4*Tile));
    }
}
