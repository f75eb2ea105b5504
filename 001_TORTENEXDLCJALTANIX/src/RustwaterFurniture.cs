/*
 * Builds furniture out of scaled cube primitives under a caller's root transform. Piece creates
 * each cube with a solid box collider, the Level layer and tag, and optionally a plank mesh.
 * UnitPlank remaps a plank mesh to a centred unit box, so a plank Piece's scale equals its size
 * and matches its collider. Counter, Rack and ServiceCase place pieces at fixed local offsets, and
 * RackItem returns slot positions laid out on Rack's grid. Anchor supplies a child at a marker's
 * pose that cancels the parent's scale.
 */
using System;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX
{
    /// <summary>
    /// Runtime visual furniture.  Every piece is placed on the Level
    /// physics/raycast layer.
    /// </summary>
    public static class RustwaterFurniture
    {
        public static int StructuralLayer
        {
            get
            {
                // The layer is looked up on every access. A missing "Level" layer throws instead
                // of leaving pieces on the default layer.
                int layer = LayerMask.NameToLayer("Level");
                if (layer < 0)
                {
                    throw new InvalidOperationException("Runtime Level layer missing");
                }
                return layer;
            }
        }

        /// <summary>
        /// Places a new child at the marker's world position and rotation. Its local scale is the
        /// reciprocal of the parent's lossy scale: a parent scaled 2 on every axis gives 0.5, so
        /// children built under it keep near-unit world scale.
        /// </summary>
        public static Transform Anchor(Transform parent, Transform marker, string name)
        {
            var anchor = new GameObject(name).transform;
            anchor.SetParent(parent, false);
            anchor.SetPositionAndRotation(marker.position, marker.rotation);
            Vector3 scale = parent.lossyScale;
            anchor.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
            return anchor;
        }

        public static void Piece(
            Transform root,
            string name,
            Vector3 position,
            Vector3 size,
            Material material,
            Mesh plank = null)
        {
            // The material is checked before any object is created, so a failure leaves no
            // half-built piece behind.
            if (material == null || material.shader == null || !material.shader.isSupported)
            {
                throw new InvalidOperationException(
                    "Unsupported furniture material: " + name);
            }
            // The cube primitive comes with a MeshFilter, Renderer and BoxCollider, which the
            // steps below fetch.
            var piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            piece.name = name;
            piece.transform.SetParent(root, false);
            piece.transform.localPosition = position;
            piece.transform.localScale = size;
            piece.layer = StructuralLayer;
            // Unity throws when this tag is not defined in the project.
            piece.tag = "Level";
            piece.GetComponent<Renderer>().sharedMaterial = material;
            piece.GetComponent<BoxCollider>().isTrigger = false;
            if (plank != null)
            {
                // Swapping the mesh keeps the unit BoxCollider. A UnitPlank mesh spans the same
                // centred unit box, so the collider still fits.
                piece.GetComponent<MeshFilter>().sharedMesh = plank;
            }
        }

        /// <summary>
        /// Measures the plank asset on all three local axes and remaps it to a
        /// unit-sized mesh with its length along X and its thickness along Y.
        /// </summary>
        public static Mesh UnitPlank(Mesh source)
        {
            // Edits a copy so the shared source asset is left unchanged.
            var unit = UnityEngine.Object.Instantiate(source);
            unit.name = "JALTANIX normalized reclaimed plank";
            var verticesByAxis = unit.vertices;
            var bounds = unit.bounds;
            // The length axis is X when it is at least as long as Z, otherwise Z. Y is never taken
            // as the length.
            int length = bounds.size.x >= bounds.size.z ? 0 : 2;
            // Height is Y when Y is no larger than the smaller horizontal extent, otherwise the
            // smaller of X and Z. When that lands on the length axis, for example with equal X and
            // Z, it falls back to Y.
            int height = bounds.size.y <= Mathf.Min(bounds.size.x, bounds.size.z)
                ? 1
                : (bounds.size.x < bounds.size.z ? 0 : 2);
            if (height == length)
            {
                height = 1;
            }
            // The three axis indices sum to 3, so depth is the one left over. For a source sized
            // (0.2, 0.05, 2), length is Z, height Y and depth X.
            int depth = 3 - length - height;
            var normals = unit.normals;
            for (int index = 0; index < verticesByAxis.Length; index++)
            {
                // Each axis is centred and divided by its extent, so the result spans -0.5 to 0.5
                // on every axis.
                var centered = verticesByAxis[index] - bounds.center;
                verticesByAxis[index] = new Vector3(
                    centered[length] / bounds.size[length],
                    centered[height] / bounds.size[height],
                    centered[depth] / bounds.size[depth]);
                // Normals get the same axis permutation as the vertices.
                var normal = normals[index];
                normals[index] = new Vector3(normal[length], normal[height], normal[depth]);
            }
            unit.vertices = verticesByAxis;
            unit.normals = normals;
            // These three pairings are the odd permutations, each swapping two axes. The other
            // three are rotations of the axis order and keep the winding.
            if ((length == 0 && height == 2) ||
                (length == 2 && height == 1) ||
                (length == 1 && height == 0))
            {
                // The measured remap reverses handedness, so flip the triangle winding.
                var triangles = unit.triangles;
                for (int index = 0; index < triangles.Length; index += 3)
                {
                    int first = triangles[index];
                    triangles[index] = triangles[index + 2];
                    triangles[index + 2] = first;
                }
                unit.triangles = triangles;
            }
            // Refreshes the bounds to the new unit extent around the origin.
            unit.RecalculateBounds();
            return unit;
        }

        public static void Counter(
            Transform root,
            float width,
            float depth,
            Material wood,
            Material steel,
            Material trim,
            Mesh plank)
        {
            const float slatWidth = 0.23f;
            // Top slats share the depth evenly, with a 0.012 gap. Depth 0.8 gives ceil(3.48) = 4
            // slats of 0.2, centred at z 0.9, 1.1, 1.3 and 1.5 around the counter centre at z 1.2.
            int slats = Mathf.CeilToInt(depth / slatWidth);
            float measuredSlat = depth / slats;
            for (int slat = 0; slat < slats; slat++)
            {
                float offset = -depth * 0.5f + (slat + 0.5f) * measuredSlat;
                Piece(
                    root,
                    "Reclaimed top board " + slat,
                    new Vector3(0, 0.89f, 1.2f + offset),
                    new Vector3(width, 0.1f, measuredSlat - 0.012f),
                    wood,
                    plank);
            }

            // Four legs, each inset 0.09 from a corner and standing on a foot plate.
            foreach (float x in new[] { -width * 0.5f + 0.09f, width * 0.5f - 0.09f })
            {
                foreach (float z in new[]
                {
                    1.2f - depth * 0.5f + 0.1f,
                    1.2f + depth * 0.5f - 0.1f
                })
                {
                    Piece(
                        root,
                        "Steel leg",
                        new Vector3(x, 0.43f, z),
                        new Vector3(0.09f, 0.86f, 0.09f),
                        steel);
                    Piece(
                        root,
                        "Foot plate",
                        new Vector3(x, 0.035f, z),
                        new Vector3(0.18f, 0.055f, 0.16f),
                        trim);
                }
            }

            // Front and back get an apron beam, a tie beam and an edge cap, each inset 0.045 from
            // the edge.
            foreach (float z in new[]
            {
                1.2f - depth * 0.5f + 0.045f,
                1.2f + depth * 0.5f - 0.045f
            })
            {
                Piece(
                    root,
                    "Upper apron beam",
                    new Vector3(0, 0.8f, z),
                    new Vector3(width, 0.1f, 0.08f),
                    steel);
                Piece(
                    root,
                    "Lower tie beam",
                    new Vector3(0, 0.24f, z),
                    new Vector3(width - 0.16f, 0.08f, 0.08f),
                    steel);
                Piece(
                    root,
                    "Metal edge cap",
                    new Vector3(0, 0.945f, z),
                    new Vector3(width + 0.015f, 0.024f, 0.035f),
                    trim);
            }

            // Three lower boards, spaced 0.22 × depth about the centre and each 0.21 × depth deep.
            for (int shelf = 0; shelf < 3; shelf++)
            {
                Piece(
                    root,
                    "Lower storage board " + shelf,
                    new Vector3(0, 0.3f, 1.2f + (shelf - 1) * depth * 0.22f),
                    new Vector3(width - 0.3f, 0.065f, depth * 0.21f),
                    wood,
                    plank);
            }

            // Fascia slats fill the front face in roughly 0.3-wide strips. Width 1.5 gives 5
            // slats, each 0.285 wide after the gap.
            int verticalSlats = Mathf.CeilToInt(width / 0.3f);
            for (int slat = 0; slat < verticalSlats; slat++)
            {
                Piece(
                    root,
                    "Front fascia slat " + slat,
                    new Vector3(
                        -width * 0.5f + (slat + 0.5f) * width / verticalSlats,
                        0.64f,
                        1.2f + depth * 0.5f - 0.035f),
                    new Vector3(width / verticalSlats - 0.015f, 0.34f, 0.06f),
                    wood,
                    plank);
            }

            foreach (float x in new[] { -width * 0.5f + 0.055f, width * 0.5f - 0.055f })
            {
                Piece(
                    root,
                    "Side frame",
                    new Vector3(x, 0.76f, 1.2f),
                    new Vector3(0.09f, 0.1f, depth),
                    steel);
                // Piece only sets local position and scale, so the 32° tilt comes from this empty
                // parent, which the brace piece inherits.
                var brace = new GameObject("Side diagonal brace").transform;
                brace.SetParent(root, false);
                brace.localPosition = new Vector3(x, 0.5f, 1.2f);
                brace.localRotation = Quaternion.Euler(32f, 0f, 0f);
                Piece(
                    brace,
                    "Oxidized brace",
                    Vector3.zero,
                    new Vector3(0.055f, 0.055f, depth * 0.83f),
                    trim);
            }
        }

        public static void Rack(
            Transform root,
            int count,
            bool rods,
            Material wood,
            Material steel,
            Mesh plank)
        {
            // A count of zero builds nothing.
            if (count == 0)
            {
                return;
            }
            // Rod mode uses one row of 0.36-wide cells that is 2 tall. Otherwise up to three
            // 1.12-wide cells per row, each row adding 0.55 of height: a count of 5 gives 2 rows,
            // width 3.48 and height 2.14.
            int cells = rods ? count : Math.Min(3, count);
            int rows = rods ? 1 : Mathf.CeilToInt(count / 3f);
            float supportWidth = rods ? cells * 0.36f + 0.22f : cells * 1.12f + 0.12f;
            float height = rods ? 2f : 1.04f + rows * 0.55f;
            foreach (float x in new[] { -supportWidth * 0.5f, supportWidth * 0.5f })
            {
                Piece(
                    root,
                    "Rack upright",
                    new Vector3(x, height * 0.5f, -0.12f),
                    new Vector3(0.065f, height, 0.075f),
                    steel);
                Piece(
                    root,
                    "Rack foot",
                    new Vector3(x, 0.045f, -0.04f),
                    new Vector3(0.17f, 0.09f, 0.46f),
                    steel);
            }
            // Two mounting rails: a lower one at 0.4 in rod mode or 1.0 otherwise, and an upper
            // one 0.1 below the top.
            foreach (float y in new[] { rods ? 0.4f : 1f, height - 0.1f })
            {
                Piece(
                    root,
                    "Reclaimed mounting rail",
                    new Vector3(0, y, -0.15f),
                    new Vector3(supportWidth, 0.16f, 0.065f),
                    wood,
                    plank);
            }
            // Cradles are built only in rod mode. Each item gets a pair at ±0.0595 from its
            // RackItem x and height 0.35, so they line up with where items are placed.
            for (int index = 0; index < count; index++)
            {
                if (!rods)
                {
                    continue;
                }
                var position = RackItem(count, index, rods);
                foreach (float x in new[] { -0.17f, 0.17f })
                {
                    Piece(
                        root,
                        "Item cradle",
                        new Vector3(position.x + (rods ? x * 0.35f : x), rods ? 0.35f : position.y - 0.18f, -0.015f),
                        new Vector3(0.045f, 0.045f, 0.22f),
                        steel);
                }
            }
        }

        public static void ServiceCase(
            Transform root,
            Material steel,
            Material trim,
            Material accent)
        {
            Piece(root, "Service case body", new Vector3(0, 0.105f, 0), new Vector3(0.46f, 0.21f, 0.27f), steel);
            Piece(root, "Folded lid", new Vector3(0, 0.218f, 0), new Vector3(0.48f, 0.025f, 0.29f), trim);
            foreach (float x in new[] { -0.19f, 0.19f })
            {
                Piece(root, "Case foot", new Vector3(x, 0.012f, 0), new Vector3(0.055f, 0.024f, 0.22f), trim);
            }
            Piece(root, "Handle grip", new Vector3(0, 0.27f, 0), new Vector3(0.17f, 0.025f, 0.025f), steel);
            foreach (float x in new[] { -0.075f, 0.075f })
            {
                Piece(root, "Handle bracket", new Vector3(x, 0.245f, 0), new Vector3(0.022f, 0.05f, 0.025f), trim);
            }
            Piece(root, "Inset label face", new Vector3(0, 0.12f, 0.142f), new Vector3(0.4f, 0.15f, 0.012f), accent);
            Piece(root, "Label clip", new Vector3(0, 0.205f, 0.15f), new Vector3(0.065f, 0.035f, 0.024f), trim);
            // Every collider under root is disabled, including ones not created here, so the case
            // stays visual and blocks nothing.
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
        }

        public static Vector3 RackItem(int count, int index, bool rods)
        {
            if (rods)
            {
                // Rod slots form a centred row spaced 0.36 apart at height 1.15. A count of 3
                // gives x of -0.36, 0 and 0.36.
                return new Vector3((index - (count - 1) * 0.5f) * 0.36f, 1.15f, 0.07f);
            }
            // Non-rod slots fill rows of up to three columns. A count of 5 with index 4 gives
            // column 1 (x 0) and row 1 (y 1.82), matching the 0.55 row height Rack adds. Count
            // must be positive here, since the column count is used as a divisor.
            int cells = Math.Min(3, count);
            return new Vector3((index % cells - (cells - 1) * 0.5f) * 1.12f, 1.27f + index / cells * 0.55f, 0.07f);
        }
    }
}
