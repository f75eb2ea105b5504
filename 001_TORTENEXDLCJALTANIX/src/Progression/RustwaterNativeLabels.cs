/*
 * Provides small Unity components and placement helpers for a hub's native service stations.
 * RustwaterOwnedMesh destroys a runtime mesh along with its GameObject. The two label components
 * bind a TextMeshPro text to a lambda through JaltanixLocalizedLabel.Bind, and the attachment
 * label calls Refresh on that binding only when its price line changes. In RustwaterPlacement,
 * Floor is the shared downward probe used by Counter and Native, and both of those throw unless
 * all four footprint corners find a floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Core;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Progression;

/// <summary>Owns procedural service meshes and prevents retained mesh leaks.</summary>
internal sealed class RustwaterOwnedMesh : MonoBehaviour
{
	/// <summary>
	/// Meshes created at runtime are assets that Unity does not free with the GameObject, so
	/// OnDestroy destroys this one explicitly.
	/// </summary>
	internal Mesh Value;

	private void OnDestroy()
	{
		if (Value) Destroy(Value);
	}
}

/// <summary>Runtime-localized native service label.</summary>
internal sealed class RustwaterServiceLabel : MonoBehaviour
{
	internal byte Action;
	/// <summary>
	/// Shown on a second line under the service title; when empty the label ends with a bare
	/// newline.
	/// </summary>
	internal string Price = "";

	private void Start()
	{
		JaltanixLocalizedLabel.Bind(GetComponent<TMPro.TMP_Text>(),
			() => RustwaterNativeShop.ServiceTitle(Action) + "\n" + Price);
	}
}

/// <summary>Runtime-localized native cosmetic label with a reliable hover range.</summary>
internal sealed class RustwaterAttachmentLabel : MonoBehaviour
{
	internal AttachmentInfo Info;
	/// <summary>
	/// Null means the vendor price range has not been computed yet; after the first computation it
	/// stays non-null, possibly empty.
	/// </summary>
	private string _range;
	/// <summary>
	/// The current price line; an empty value makes the label show the equip-weapon prompt instead.
	/// </summary>
	private string _last = "";
	private bool _quitting;
	private JaltanixLocalizedLabel binding;

	private void Start()
	{
		binding = JaltanixLocalizedLabel.Bind(GetComponent<TMPro.TMP_Text>(),
			() => Info.NameLocalized + "\n" + (_last.Length > 0 ?
				_last : RustwaterServices.Text("Возьмите оружие", "Equip weapon")));
	}

	/// <summary>
	/// Stops LateUpdate from reaching into Player and GameInfo while the application is shutting
	/// down.
	/// </summary>
	private void OnApplicationQuit() { _quitting = true; }

	private void LateUpdate()
	{
		if (_quitting || !Info) return;
		Player player = Player.LocalPlayer;
		Item item = player ? player.Holding.HeldItem : null;
		Weapon weapon = item ? item.Weapon : null;
		if (_range == null)
		{
			// Items exist in the prefab bank; no scene or trader interaction is
			// required just to populate the rail label.
			int min = int.MaxValue; int max = 0;
			// Spawnable codes scanned for prices; any code that doesn't resolve to a weapon with
			// an attachments component is skipped.
			byte[] vendors = { 54, 66, 68, 69, 70, 240, 241 };
			foreach (byte code in vendors)
			{
				if (GameInfo.GetSpawnable(code) is not Weapon vendorWeapon || !vendorWeapon
					|| !vendorWeapon.Attachments)
					continue;
				// Reads the private cost table by field name; a null result or a missing or zero
				// cost leaves min and max untouched.
				Dictionary<AttachmentInfo, int> costs = FaunaPack.Read<Dictionary<
					AttachmentInfo, int>>(vendorWeapon.Attachments, "_attachmentCosts");
				if (costs != null && costs.TryGetValue(Info, out int cost) && cost > 0)
				{
					min = Math.Min(min, cost);
					max = Math.Max(max, cost);
				}
			}
			// Costs 1200 and 3500 give "$1,200–$3,500", a single cost of 1200 gives "$1,200", and
			// no cost leaves max at 0 and the range empty.
			_range = max > 0 ? "$" + min.ToString("N0") +
				(min == max ? "" : "–$" + max.ToString("N0")) : "";
		}
		// A held weapon that accepts this attachment shows its exact cost; otherwise the cached
		// vendor range is shown.
		string next = weapon && weapon.Attachments.CanAttach(Info) ?
			"$" + weapon.Attachments.GetAttachmentCost(Info).ToString("N0") : _range;
		// Skipping unchanged text keeps the label from being rebuilt every frame.
		if (next == _last) return;
		_last = next;
		if (binding) binding.Refresh();
	}
}

internal static class RustwaterPlacement
{
	internal static bool Floor(Transform island, Vector3 near, out RaycastHit best)
	{
		// Syncs transforms so colliders moved this frame are hit by the raycasts.
		Physics.SyncTransforms();
		best = default;
		bool any = false;
		// Starts 0.8 above the point with a 5 reach, so floors from 0.8 above to 4.2 below near
		// are found; hits with normal.y at or below 0.8 are rejected as too steep.
		Ray ray = new(near + Vector3.up * 0.8f, Vector3.down);
		foreach (Collider collider in island.GetComponentsInChildren<Collider>())
		{
			if (!collider.enabled || collider.isTrigger) continue;
			if (collider.gameObject.layer != LayerMask.NameToLayer("Level"))
				continue;
			if (!collider.Raycast(ray, out RaycastHit hit, 5f)) continue;
			if (hit.normal.y <= 0.8f) continue;
			if (!any || hit.distance < best.distance) { best = hit; any = true; }
		}
		return any;
	}

	// The rotated root makes footprints ambiguous, so choose four corner floor
	// hits, then close every support to its measured local floor instead of one
	// approximate plane.
	internal static void Counter(Transform root, Transform island, float width, float depth)
	{
		float top = float.MinValue; int found = 0; string name = "";
		// Corners are inset 0.09 in x and 0.10 in z around local z 1.2; width 2 and depth 1 give x
		// ±0.91 and z 0.8 and 1.6.
		foreach (float x in new[] { -width * 0.5f + 0.09f, width * 0.5f - 0.09f })
			foreach (float z in new[] { 1.2f - depth * 0.5f + 0.10f,
				1.2f + depth * 0.5f - 0.10f })
			{
				if (!Floor(island, root.TransformPoint(new Vector3(x, 0f, z)),
					out RaycastHit hit)) continue;
				top = Mathf.Max(top, hit.point.y); found++; name = hit.collider.name;
			}
		if (found != 4) throw new InvalidOperationException(
			"Counter needs four floor supports: " + root.name + " found=" + found);
		Vector3 oldPosition = root.position;
		float oldY = oldPosition.y;
		// The root moves to the highest corner floor, so every lower support must extend downward
		// to reach its own floor.
		oldPosition.y = top; root.position = oldPosition;
		foreach (Transform part in root.GetComponentsInChildren<Transform>(true))
		{
			if (part.name != "Steel leg" && part.name != "Foot plate") continue;
			if (!Floor(island, new Vector3(part.position.x, top, part.position.z),
				out RaycastHit hit)) continue;
			float localFloor = root.InverseTransformPoint(hit.point).y;
			Vector3 local = part.localPosition; Vector3 scale = part.localScale;
			if (part.name == "Steel leg")
			{
				// The leg spans from the local floor up to 0.86, so localFloor -0.1 gives scale.y
				// 0.96 centred at 0.38.
				scale.y = 0.86f - localFloor;
				local.y = (0.86f + localFloor) * 0.5f;
				part.localScale = scale;
			}
			else local.y = localFloor + scale.y * 0.5f;
			part.localPosition = local;
		}
		Debug.Log("[JALTANIX hub] grounded counter: " + root.name +
			" oldY=" + oldY + " floorY=" + top + " supports=" + found + " surface=" + name);
	}

	internal static void Native(GameObject root, Transform island, Vector3 desired,
		Quaternion rotation, string modelName)
	{
		// The root is placed and rotated first so the mesh bounds are measured in their final
		// orientation.
		root.transform.SetPositionAndRotation(desired, rotation);
		MeshFilter model = root.GetComponentsInChildren<MeshFilter>(true)
			.FirstOrDefault(f => f.name == modelName);
		if (!model) throw new InvalidOperationException(
			"Missing native support model " + modelName);
		// Furniture uses several LOD/collider submeshes. Measure the exact
		// visible meshes, rather than model transforms, and require floor support
		// before moving the root without touching any source/native geometry.
		MeshRenderer[] renderers = model.GetComponentsInChildren<MeshRenderer>(true)
			.Where(r => r.enabled && r.GetComponent<MeshFilter>())
			.ToArray();
		if (renderers.Length == 0) throw new InvalidOperationException(
			"No visible native support mesh " + modelName);
		float oldBottom = float.MaxValue;
		Bounds bounds = default; bool first = true;
		foreach (MeshRenderer renderer in renderers)
		{
			Bounds b = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
			// The bits of i pick each of the eight box corners; i = 5 gives signs (+1, -1, +1).
			for (int i = 0; i < 8; i++)
			{
				Vector3 sign = new((i & 1) == 0 ? -1 : 1,
					(i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
				Vector3 wp = renderer.transform.TransformPoint(
					b.center + Vector3.Scale(b.extents, sign));
				oldBottom = Mathf.Min(oldBottom, wp.y);
				if (first) { bounds = new Bounds(wp, Vector3.zero); first = false; }
				else bounds.Encapsulate(wp);
			}
		}
		float floor = float.MinValue; int samples = 0;
		// Floor samples are inset 0.05 from the world bounds corners and probed from the desired
		// height.
		foreach (float x in new[] { bounds.min.x + 0.05f, bounds.max.x - 0.05f })
			foreach (float z in new[] { bounds.min.z + 0.05f, bounds.max.z - 0.05f })
			{
				if (!Floor(island, new Vector3(x, desired.y, z), out RaycastHit hit))
					continue;
				floor = Mathf.Max(floor, hit.point.y); samples++;
			}
		if (samples != 4) throw new InvalidOperationException(
			"Native furniture footprint not supported: " + modelName + " samples=" + samples);
		// Puts the lowest visible mesh point on the highest floor sample; a floor of 2.0 and a
		// bottom of 1.7 raise the root by 0.3.
		root.transform.position += Vector3.up * (floor - oldBottom);
		Debug.Log("[JALTANIX hub] grounded native: " + modelName + " floor=" + floor +
			" bottomBefore=" + oldBottom + " world=" + root.transform.position);
	}
}
