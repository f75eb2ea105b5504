/*
 * Swaps a boat's hull mesh and materials between the native ones and catalog skins looked up under
 * ID 255. Bind records the renderer's native mesh and materials once. Apply then either installs a
 * shared UV hull with one acquired material or restores the recorded originals. It keeps the
 * applied skin's id so that material can be released on the next change or on destroy.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Skins;

using System.IO;
using UnityEngine;
using TORTENEX.DLC.JALTANIX.Content.Weapons;

// A hull-only live skin for the native boat.
// Non-JALTANIX indexes restore the native appearance.
public sealed class JaltanixBoatSkin : MonoBehaviour
{
    /// <summary>
    /// Count of native boat skins; JaltanixCosmetics treats indexes below it as native when it
    /// checks and rolls boat skins.
    /// </summary>
    internal static int NativeCount;
    Renderer target;
    MeshFilter filter;
    Mesh original;
    Material[] materials;
    string active;

    internal void Bind(Renderer renderer)
    {
        // Only the first renderer is bound; later calls return at once, so the native mesh and
        // materials recorded here are not overwritten.
        if (target) return;
        target = renderer;
        filter = renderer.GetComponent<MeshFilter>();
        if (!filter)
            throw new System.InvalidOperationException("Boat skin renderer is not the native static hull");
        original = filter.sharedMesh;
        materials = renderer.sharedMaterials;
    }

    /// <summary>
    /// Each layout's mesh is built at most once and shared by every component instance.
    /// </summary>
    static Mesh hull;
    static Mesh wholeSideHull;

    /// <summary>
    /// Indexes 192 to 203 use the whole-side UV layout; other JALTANIX hulls use the standard layout.
    /// </summary>
    internal static bool UsesWholeSideUV(byte index) => index >= 192 && index < 204;

    static Mesh Hull(bool wholeSide)
    {
        var cached = wholeSide ? wholeSideHull : hull;
        if (cached) return cached;

        using var stream = JaltanixSkinCatalog.Resource(wholeSide ? "BoatSideUV.bin" : "BoatUV.bin");
        using var reader = new BinaryReader(stream);
        if (reader.ReadUInt32() != 0x46534231)
            throw new InvalidDataException("Boat UV asset header");
        // The stream holds an unindexed triangle list. Each of the 13254 vertices is eight floats
        // (position, normal, UV), 32 bytes, and together they make 4418 triangles with indexes 0,
        // 1, 2 and so on.
        var count = reader.ReadInt32();
        if (count != 13254)
            throw new InvalidDataException("Boat 1.1.3 topology changed");
        var vertices = new Vector3[count];
        var normals = new Vector3[count];
        var uvs = new Vector2[count];
        var triangles = new int[count];
        for (var i = 0; i < count; i++)
        {
            vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            triangles[i] = i;
        }
        var mesh = new Mesh
        {
            name = wholeSide ? "JALTANIX Boat2 whole-side UV hull" : "JALTANIX Boat2 UV-only hull",
            vertices = vertices,
            normals = normals,
            uv = uvs,
            triangles = triangles
        };
        mesh.RecalculateBounds();
        if (wholeSide) wholeSideHull = mesh;
        else hull = mesh;
        return mesh;
    }

    internal bool Apply(byte index)
    {
        if (!target) return false;
        var skin = JaltanixSkinCatalog.Find(255, index);
        if (skin != null)
        {
            // Reapplying the active skin returns early, so its material is neither acquired nor
            // released again.
            if (active == skin.Id) return true;
            var material = JaltanixSkinMaterials.Acquire(skin);
            filter.sharedMesh = Hull(UsesWholeSideUV(skin.Index));
            target.sharedMaterials = new[] { material };
        }
        else if (active != null)
        {
            filter.sharedMesh = original;
            target.sharedMaterials = materials;
        }
        // Runs on every path that did not return early, releasing the previous skin's id only
        // after any new material has been acquired.
        JaltanixSkinMaterials.Release(active);
        active = skin?.Id;
        // False for non-JALTANIX indexes, so the native skin change can still run.
        return skin != null;
    }

    /// <summary>
    /// Releases the held material only; the renderer's current mesh and materials are left as they
    /// are.
    /// </summary>
    void OnDestroy() => JaltanixSkinMaterials.Release(active);
}
