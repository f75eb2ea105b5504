/*
 * Builds two shop counters in the hub by cloning the game's own purchasable components from
 * template objects and giving each clone a new mesh display, hit collider and prompt point.
 * BindVanilla drives the whole build. It gathers stock from the templates and the spawnable item
 * table, then sizes and places the counters. Each entry then passes through Clone, a display
 * builder (DisplayItem, DisplayPurchase or AddMesh), Normalize and Finish, and Audit checks the
 * result. Display parts are kept under a child named "Final display", which DisplayRoot finds or
 * creates and which the bounds helpers measure to scale, orient and seat each item. The static Gun
 * field is shared state, and BindVanilla repoints it at the built gun counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TORTENEX.DLC.JALTANIX.Progression;

internal static class RustwaterNativeShop
{
	/// <summary>
	/// Holds the last gun transform passed to PrepareServices or BindVanilla. Once BindVanilla has
	/// placed the counter, it holds the new gun shop anchor instead.
	/// </summary>
	internal static Transform Gun;

	internal static void PrepareServices(Transform root, Transform gun)
	{
		Gun = gun;
	}

	internal static void BindVanilla(Transform holder, GameObject[] sourceRoots, Transform gun, Transform nell)
	{
		Gun = gun;
		// An existing "JALTANIX final vendors" child means the shop was already built under this
		// holder, so a second call does nothing.
		if (holder.Find("JALTANIX final vendors"))
		{
			return;
		}
		Debug.Log("[JALTANIX hub] BindVanilla begin");
		RustwaterHubAssets.Load();
		// Hides the two physical counters, matched by exact object name, anywhere under the
		// holder's parent, inactive ones included. This keeps them from overlapping the rebuilt
		// vendors.
		foreach (Transform child in holder.parent.GetComponentsInChildren<Transform>(true))
		{
			if (child.name == "JALTANIX Physical Nell Counter" || child.name == "JALTANIX Physical GunShop")
			{
				child.gameObject.SetActive(false);
			}
		}
		Transform vendors = new GameObject("JALTANIX final vendors").transform;
		vendors.SetParent(holder, false);
		Transform gunShop = RustwaterFurniture.Anchor(vendors, gun, "JALTANIX final gun shop");
		Transform baitCounter = RustwaterFurniture.Anchor(vendors, nell, "JALTANIX final bait counter");
		BaitPurchasable[] sourceBaits = sourceRoots.SelectMany((GameObject r) => r.GetComponentsInChildren<BaitPurchasable>(true)).ToArray();
		ItemPurchasable[] sourceItems = sourceRoots.SelectMany((GameObject r) => r.GetComponentsInChildren<ItemPurchasable>(true)).ToArray();
		AttachmentPurchasable[] sourceAttachments = sourceRoots.SelectMany((GameObject r) => r.GetComponentsInChildren<AttachmentPurchasable>(true)).ToArray();
		// Attachment templates may be absent, but every purchase below is cloned from
		// sourceItems[0] or sourceBaits[0], so both lists need at least one entry.
		if (sourceBaits.Length == 0 || sourceItems.Length == 0)
		{
			throw new InvalidOperationException("Missing native vendor templates");
		}
		Debug.Log("[JALTANIX hub] vendor templates found: items=" + sourceItems.Length + " baits=" + sourceBaits.Length + " attachments=" + sourceAttachments.Length);
		// Keyed by item ID, so an item found twice keeps only its last entry and nothing is
		// displayed twice.
		Dictionary<byte, Item> stock = new Dictionary<byte, Item>();
		foreach (ItemPurchasable template in sourceItems)
		{
			Item templateItem = FaunaPack.Read<Item>(template, "_itemToPurchase");
			if (templateItem && templateItem.Cost > 0)
			{
				stock[templateItem.ID] = templateItem;
			}
		}
		// Scans spawnable IDs 0 through 254 and adds every fishing rod with a positive cost,
		// whether or not a template sells it.
		for (int j = 0; j < 255; j++)
		{
			Item candidate = GameInfo.GetSpawnable((byte)j);
			if (candidate is FishingRod && candidate.Cost > 0)
			{
				stock[candidate.ID] = candidate;
			}
		}
		// IDs 240 and 241 are added with no cost filter, as long as the spawnable lookup returns
		// an item.
		foreach (byte extraId in new byte[2] { 240, 241 })
		{
			Item extraItem = GameInfo.GetSpawnable(extraId);
			if (extraItem)
			{
				stock[extraId] = extraItem;
			}
		}
		// Splits the stock three ways. Weapons go to the wall rack ordered by ID, rods go to the
		// rod rack from cheapest to dearest, and everything else goes on the counter top ordered
		// by ID.
		Item[] items = stock.Values.Where((Item i) => i is Weapon).OrderBy((Item i) => i.ID)
			.ToArray();
		Item[] rods = stock.Values.Where((Item i) => i is FishingRod).OrderBy((Item i) => i.Cost)
			.ToArray();
		Item[] counterItems = stock.Values.Where((Item i) => !(i is Weapon) && !(i is FishingRod)).OrderBy((Item i) => i.ID)
			.ToArray();
		// Keeps one attachment template per distinct AttachmentInfo and drops templates whose info
		// is null.
		AttachmentPurchasable[] attachments = (from g in from p in sourceAttachments
				group p by FaunaPack.Read<AttachmentInfo>(p, "_info")
			where (bool)g.Key
			select g.First()).ToArray();
		BulletPurchasable bulletSource = sourceRoots.SelectMany((GameObject r) => r.GetComponentsInChildren<BulletPurchasable>(true)).FirstOrDefault();
		SharpnessPurchasable sharpnessSource = sourceRoots.SelectMany((GameObject r) => r.GetComponentsInChildren<SharpnessPurchasable>(true)).FirstOrDefault();
		// Every counter-top entry takes one slot. This covers the non-weapon items, the
		// attachments, and at most one bullet and one sharpness upgrade.
		int counterCount = counterItems.Length + attachments.Length + (bulletSource ? 1 : 0) + (sharpnessSource ? 1 : 0);
		// Six slots per 0.4-deep row, with a minimum depth of 1.32, plus 0.42 more to match the
		// offset CounterPosition applies when services is true. For 20 slots: ceil(20/6)=4 rows,
		// 4*0.4+0.12=1.72, and the total depth is 2.14. For 8 slots: 0.92 is below the minimum, so
		// the depth is 1.32+0.42=1.74.
		float gunDepth = Mathf.Max(1.32f, Mathf.CeilToInt(counterCount / 6f) * 0.4f + 0.12f) + 0.42f;
		RustwaterFurniture.Counter(gunShop, 3.8f, gunDepth, RustwaterHubAssets.Wood, RustwaterHubAssets.Steel, RustwaterHubAssets.Trim, RustwaterHubAssets.Plank);
		RustwaterPlacement.Counter(gunShop, holder.parent, 3.8f, gunDepth);
		// The counter is shifted 4 units along world x only after RustwaterPlacement has
		// positioned it.
		gunShop.position += Vector3.right * 4f;
		Gun = gunShop;
		Debug.Log("[JALTANIX hub] gun shop root position=" + gunShop.position.ToString("F3"));
		Transform weaponRack = Child(gunShop, "Weapon rack", new Vector3(0f, 0f, -0.65f));
		// When IDs 66 and 241 are both stocked, they share one rack slot, so the rack is built
		// with one fewer slot. The two items are then placed side by side at x = -0.27 and x =
		// 0.27, replacing their computed rack positions.
		bool pairedSidearms = items.Any((Item w) => w.ID == 66) && items.Any((Item w) => w.ID == 241);
		RustwaterFurniture.Rack(weaponRack, items.Length - (pairedSidearms ? 1 : 0), false, RustwaterHubAssets.Wood, RustwaterHubAssets.Steel, RustwaterHubAssets.Plank);
		// The rod rack moves further left as the rod count grows. For example, 5 rods give x =
		// -2.45 - 5*0.18 = -3.35.
		Transform rodRack = Child(gunShop, "Rod rack", new Vector3(-2.45f - rods.Length * 0.18f, 0f, 0.1f));
		RustwaterFurniture.Rack(rodRack, rods.Length, true, RustwaterHubAssets.Wood, RustwaterHubAssets.Steel, RustwaterHubAssets.Plank);
		for (int index = 0; index < items.Length; index++)
		{
			Vector3 position = RustwaterFurniture.RackItem(items.Length, index, false);
			if (pairedSidearms && items[index].ID == 66)
			{
				position = new Vector3(-0.27f, 1.27f, 0.07f);
			}
			if (pairedSidearms && items[index].ID == 241)
			{
				position = new Vector3(0.27f, 1.27f, 0.07f);
			}
			// Every weapon is cloned from the first item template and then has its own item
			// written in. DisplayLength sets its on-rack length.
			AddItem(sourceItems[0], weaponRack, items[index], position, DisplayLength(items[index]));
		}
		float y = gunDepth;
		for (int index = 0; index < rods.Length; index++)
		{
			AddItem(sourceItems[0], rodRack, rods[index], RustwaterFurniture.RackItem(rods.Length, index, true), 1.48f, false, true);
			Debug.Log("[JALTANIX hub] rod purchase: id=" + rods[index].ID + " cost=" + rods[index].Cost + " nativeName=" + rods[index].GetName());
		}
		// A single slot counter runs through the counter items, then the attachments, the bullet
		// upgrade and the sharpness upgrade. Each group therefore continues the grid where the
		// previous one stopped.
		int slot = 0;
		foreach (Item item in counterItems)
		{
			AddItem(sourceItems[0], gunShop, item, CounterPosition(slot++, y, true), 0.28f, true);
		}
		foreach (AttachmentPurchasable source in attachments)
		{
			AttachmentPurchasable attachment = Clone(source, gunShop, CounterPosition(slot++, y, true), "Attachment");
			DisplayPurchase(attachment, source, 0.24f);
			AddAttachmentTag(attachment, FaunaPack.Read<AttachmentInfo>(source, "_info"));
			Finish(attachment, true);
		}
		if (bulletSource)
		{
			BulletPurchasable bullet = Clone(bulletSource, gunShop, CounterPosition(slot++, y, true), "Bullet upgrade");
			// The upgrade cap is raised to the largest byte value on the clone only; the template
			// keeps its own value.
			FaunaPack.Write(bullet, "_maxBulletUpgrade", (byte)255);
			DisplayPurchase(bullet, bulletSource, 0.28f);
			Finish(bullet, true);
		}
		if (sharpnessSource)
		{
			SharpnessPurchasable sharpness = Clone(sharpnessSource, gunShop, CounterPosition(slot++, y, true), "Sharpness upgrade");
			FaunaPack.Write(sharpness, "_maxSharpnessUpgrade", (byte)255);
			DisplayPurchase(sharpness, sharpnessSource, 0.28f);
			Finish(sharpness, true);
		}
		// Collects each distinct non-null BaitInfo with a positive cost from the bait templates.
		List<BaitInfo> baits = (from g in sourceBaits.GroupBy((BaitPurchasable p) => FaunaPack.Read<BaitInfo>(p, "_bait"))
			where (bool)g.Key
			where g.Key.Cost > 0
			select g.Key).ToList();
		byte[] baitIds = new byte[3] { 228, 229, 230 };
		for (int k = 0; k < baitIds.Length; k++)
		{
			byte id = baitIds[k];
			// Bait IDs 228–230 are looked up by name against FaunaDefinition.All entries 8–10 (id
			// - 220). They are appended only if they exist and are not already listed.
			BaitInfo extraBait = GameInfo.AllBaits.FirstOrDefault((BaitInfo b) => b && b.name == FaunaDefinition.All[id - 220].Id);
			if (extraBait && !baits.Contains(extraBait))
			{
				baits.Add(extraBait);
			}
		}
		// Same row rule as the gun counter but with no service offset. For example, 7 baits give
		// ceil(7/6)=2 rows, 2*0.4+0.12=0.92, which equals the 0.92 minimum.
		float baitDepth = Mathf.Max(0.92f, Mathf.CeilToInt(baits.Count / 6f) * 0.4f + 0.12f);
		RustwaterFurniture.Counter(baitCounter, 3.5f, baitDepth, RustwaterHubAssets.Wood, RustwaterHubAssets.Steel, RustwaterHubAssets.Trim, RustwaterHubAssets.Plank);
		RustwaterPlacement.Counter(baitCounter, holder.parent, 3.5f, baitDepth);
		foreach (BaitInfo bait in baits)
		{
			// IndexOf is a valid slot here because the bait list holds no duplicates.
			BaitPurchasable purchase = Clone(sourceBaits[0], baitCounter, CounterPosition(baits.IndexOf(bait), baitDepth), "Bait " + bait.name);
			FaunaPack.Write(purchase, "_bait", bait);
			FaunaPack.Write(purchase, "_isFree", false);
			FaunaPack.Write(purchase, "_customCost", bait.Cost);
			Material material = NativeDisplayMaterial(sourceBaits[0]);
			// Picks spawnable 228 or 229 for those two bait names and 230 for any other name.
			Item baitItem = GameInfo.GetSpawnable((byte)((bait.name == "jaltanix.rust_worm") ? 228 : (bait.name == "jaltanix.deepwater_paste") ? 229 : 230));
			// Only baits with the "jaltanix." prefix and a spawnable item use that item's model; others
			// use the bait mesh with the template material.
			if (bait.name.StartsWith("jaltanix.", StringComparison.Ordinal) && baitItem)
			{
				DisplayItem(purchase, baitItem, 0.26f);
			}
			else
			{
				AddMesh(DisplayRoot(purchase), bait.Mesh, material, Matrix4x4.identity, "Bait");
				Normalize(purchase, 0.26f);
			}
			Finish(purchase, true);
		}
		// Adds the three service cases: 30 uses the left slot, 20 the middle and 21 the right (see
		// AddService).
		foreach (byte action in new byte[3] { 30, 20, 21 })
		{
			AddService(gunShop, action, gunDepth);
		}
		Audit(vendors, rods.Length, items.Length, baits.Count);
	}

	private static Transform Child(Transform parent, string name, Vector3 position)
	{
		Transform child = new GameObject(name).transform;
		child.SetParent(parent, false);
		child.localPosition = position;
		return child;
	}

	private static Vector3 CounterPosition(int index, float depth, bool services = false)
	{
		// Six columns 0.56 apart, centred on x = 0, and each further row of six steps 0.4 back in
		// z. For example, index 7 with depth 1.32 and services true gives x = (1 - 2.5)*0.56 =
		// -0.84 and z = 1.2 + 0.66 - 0.2 - 0.42 - 0.4 = 0.84.
		return new Vector3((index % 6 - 2.5f) * 0.56f, 0.955f, 1.2f + depth * 0.5f - 0.2f - (services ? 0.42f : 0f) - (index / 6) * 0.4f);
	}

	private static float DisplayLength(Item item)
	{
		// Target length of the longest side of the rack display for specific IDs, with 0.65 for
		// any other weapon.
		return item.ID switch
		{
			66 => 0.3f, 
			241 => 0.38f, 
			69 => 0.52f, 
			68 => 0.88f, 
			240 => 0.94f, 
			54 => 0.9f, 
			70 => 1.02f, 
			_ => 0.65f, 
		};
	}

	/// <summary>
	/// Copies the whole template object and leaves it inactive. It turns off every inherited
	/// renderer, canvas and collider, so only the display and hit target added later are seen and
	/// hit. It returns the T component found on the copy's root object.
	/// </summary>
	private static T Clone<T>(T source, Transform parent, Vector3 position, string name) where T : Purchasable
	{
		GameObject obj = UnityEngine.Object.Instantiate<GameObject>(source.gameObject, parent, false);
		obj.name = "JALTANIX purchase " + name;
		obj.SetActive(false);
		obj.transform.localPosition = position;
		obj.transform.localRotation = Quaternion.identity;
		obj.transform.localScale = Vector3.one;
		foreach (Renderer renderer in obj.GetComponentsInChildren<Renderer>(true))
		{
			renderer.enabled = false;
		}
		foreach (Canvas canvas in obj.GetComponentsInChildren<Canvas>(true))
		{
			canvas.enabled = false;
		}
		foreach (Collider collider in obj.GetComponentsInChildren<Collider>(true))
		{
			collider.enabled = false;
		}
		return obj.GetComponent<T>();
	}

	private static void AddItem(ItemPurchasable template, Transform parent, Item item, Vector3 position, float size, bool surface = false, bool vertical = false)
	{
		// A negative price from RustwaterEconomy means the item's own Cost is written. Otherwise
		// the economy price overrides it, and that same value is registered with the transaction
		// tracker.
		int price = RustwaterEconomy.WeaponPrice(item.ID);
		ItemPurchasable purchase = Clone(template, parent, position, item.name);
		FaunaPack.Write(purchase, "_itemToPurchase", item);
		FaunaPack.Write(purchase, "_isFree", false);
		FaunaPack.Write(purchase, "_customCost", (price < 0) ? item.Cost : price);
		DisplayItem(purchase, item, size, vertical);
		Finish(purchase, surface);
		JaltanixPurchaseTransactions.RegisterDisplay(purchase, false, price);
		// Only wall-rack weapons get cradles. Two steel blocks sit under the weapon at ±24% of its
		// width, and each is lowered by half its 0.045 height so its top meets the bottom of the
		// weapon bounds.
		if (!surface && !vertical)
		{
			Bounds bounds = PurchaseBounds(purchase);
			foreach (float side in new float[2] { -1f, 1f })
			{
				RustwaterFurniture.Piece(parent, "Fitted firearm cradle " + item.ID, purchase.transform.localPosition + new Vector3(bounds.center.x + side * bounds.size.x * 0.24f, bounds.min.y - 0.0225f, -0.07f), new Vector3(0.035f, 0.045f, 0.22f), RustwaterHubAssets.Steel);
			}
			Debug.Log("[JALTANIX hub] display preset: id=" + item.ID + " length=" + size + " bounds=" + bounds.size.ToString() + " local=" + purchase.transform.localPosition.ToString());
		}
	}

	private static Transform DisplayRoot(Purchasable p)
	{
		// Returns the existing "Final display" child if there is one. Renaming that child makes
		// the next call create a fresh one, which AddAttachmentTag relies on.
		return p.transform.Find("Final display") ?? Child(p.transform, "Final display", Vector3.zero);
	}

	private static bool ActiveBelow(Transform t, Transform root)
	{
		// Walks from t up to root and fails on the first inactive object; root itself is not
		// checked.
		for (Transform current = t; current && current != root; current = current.parent)
		{
			if (!current.gameObject.activeSelf)
			{
				return false;
			}
		}
		return true;
	}

	private static void DisplayItem(Purchasable p, Item item, float size, bool vertical = false)
	{
		JaltanixWeapon weapon = item.GetComponent<JaltanixWeapon>();
		// Uses JaltanixWeapon's visual when set; otherwise the item transform and its stored renderer
		// list.
		Transform visual = ((!weapon || !weapon.Visual) ? item.transform : weapon.Visual);
		Renderer[] renderers = ((!weapon || !weapon.Visual) ? FaunaPack.Read<List<Renderer>>(item, "_renderers").ToArray() : visual.GetComponentsInChildren<Renderer>(true));
		Transform displayRoot = DisplayRoot(p);
		foreach (Renderer renderer in renderers)
		{
			// Copies only the enabled, visible mesh parts of the weapon. It skips particle, line
			// and trail renderers, anything inactive below the visual, and anything under an
			// Attachment component.
			if (renderer && !(renderer is ParticleSystemRenderer) && !(renderer is LineRenderer) && !(renderer is TrailRenderer) && renderer.enabled && ActiveBelow(renderer.transform, visual) && !renderer.GetComponentInParent<Attachment>(true))
			{
				Mesh mesh = null;
				if (renderer is SkinnedMeshRenderer skinnedMeshRenderer)
				{
					mesh = new Mesh();
					skinnedMeshRenderer.BakeMesh(mesh);
					p.gameObject.AddComponent<RustwaterOwnedMesh>().Value = mesh;
				}
				else
				{
					MeshFilter filter = renderer.GetComponent<MeshFilter>();
					if (filter)
					{
						mesh = filter.sharedMesh;
					}
				}
				if (mesh)
				{
					// Each copied part is placed relative to the visual root, so the parts keep
					// their arrangement inside the display.
					AddMesh(displayRoot, mesh, renderer.sharedMaterial, visual.worldToLocalMatrix * renderer.localToWorldMatrix, renderer.name);
				}
			}
		}
		Normalize(p, size, vertical);
	}

	private static Material NativeDisplayMaterial(Purchasable source)
	{
		// Returns the first non-null shared material found on the template's outline models and
		// throws if none has one.
		foreach (GameObject model in FaunaPack.Read<GameObject[]>(source, "_modelsToOutline"))
		{
			if (!model)
			{
				continue;
			}
			foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
			{
				if (renderer.sharedMaterial)
				{
					return renderer.sharedMaterial;
				}
			}
		}
		throw new InvalidOperationException("No native display material: " + source.name);
	}

	private static void DisplayPurchase(Purchasable p, Purchasable source, float size)
	{
		Transform displayRoot = DisplayRoot(p);
		// Distinct drops renderers reached through more than one outline model, which would
		// otherwise be copied twice.
		MeshRenderer[] renderers = FaunaPack.Read<GameObject[]>(source, "_modelsToOutline").Where((GameObject m) => (bool)m).SelectMany((GameObject m) => m.GetComponentsInChildren<MeshRenderer>(true))
			.Distinct()
			.ToArray();
		foreach (MeshRenderer renderer in renderers)
		{
			MeshFilter filter = renderer.GetComponent<MeshFilter>();
			if (!filter)
			{
				continue;
			}
			Mesh mesh = filter.sharedMesh;
			// A statically batched renderer's filter holds the combined batch mesh. In that case
			// the part's own shape comes from its MeshCollider or, failing that, from
			// RustwaterHubAssets.OriginalMesh by renderer name.
			if (renderer.isPartOfStaticBatch)
			{
				MeshCollider meshCollider = renderer.GetComponent<MeshCollider>();
				mesh = (meshCollider ? meshCollider.sharedMesh : null);
				if (!mesh)
				{
					mesh = RustwaterHubAssets.OriginalMesh(renderer.name);
				}
			}
			if (mesh)
			{
				AddMesh(displayRoot, mesh, renderer.sharedMaterial, source.transform.worldToLocalMatrix * renderer.localToWorldMatrix, renderer.name);
			}
		}
		Normalize(p, size);
	}

	private static void AddMesh(Transform parent, Mesh mesh, Material material, Matrix4x4 matrix, string name)
	{
		// A part missing its mesh or material adds nothing. Normalize later throws if no part at
		// all was added.
		if (mesh && material)
		{
			Transform child = Child(parent, name, Vector3.zero);
			// Splits the matrix into position (column 3), rotation and scale for the new child.
			child.localPosition = matrix.GetColumn(3);
			child.localRotation = matrix.rotation;
			child.localScale = matrix.lossyScale;
			child.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
			child.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
		}
	}

	private static Bounds BoundsOf(Transform root)
	{
		Bounds result = default(Bounds);
		bool found = false;
		// Measures every mesh below root in root's own local space by transforming all eight
		// corners of each mesh's bounds. Text meshes are excluded. With no mesh found, the result
		// is a zero-size box at the origin.
		foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
		{
			if (!filter.sharedMesh || filter.GetComponent<TMP_Text>())
			{
				continue;
			}
			Bounds bounds = filter.sharedMesh.bounds;
			Matrix4x4 matrix = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
			for (int j = 0; j < 8; j++)
			{
				Vector3 point = matrix.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, new Vector3(((j & 1) == 0) ? (-1f) : 1f, ((j & 2) == 0) ? (-1f) : 1f, ((j & 4) == 0) ? (-1f) : 1f)));
				if (!found)
				{
					result = new Bounds(point, Vector3.zero);
					found = true;
				}
				else
				{
					result.Encapsulate(point);
				}
			}
		}
		return result;
	}

	private static void Normalize(Purchasable p, float size, bool vertical = false)
	{
		Transform displayRoot = DisplayRoot(p);
		if (displayRoot.childCount == 0)
		{
			throw new InvalidOperationException("No real mesh for " + p.name);
		}
		Bounds bounds = BoundsOf(displayRoot);
		// Picks the longest axis of the display: z if it is longer than x, otherwise x, and y if
		// it is longest of all. That axis is then turned to lie along x, or along y when vertical
		// is set.
		Vector3 axis = ((!(bounds.size.z > bounds.size.x)) ? Vector3.right : Vector3.forward);
		if (bounds.size.y > Mathf.Max(bounds.size.x, bounds.size.z))
		{
			axis = Vector3.up;
		}
		displayRoot.localRotation = Quaternion.FromToRotation(axis, vertical ? Vector3.up : Vector3.right);
		// Scales so the longest side equals size, with the divisor clamped at 0.001 to avoid
		// dividing by zero. For example, bounds of (0.2, 0.1, 1.3) with size 0.65 give a scale of
		// 0.5, and z is rotated onto x.
		float scale = size / Mathf.Max(0.001f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
		displayRoot.localScale = Vector3.one * scale;
		// Offsets the root so the rotated, scaled centre of the bounds lands on the purchase
		// origin.
		displayRoot.localPosition = -(displayRoot.localRotation * bounds.center) * scale;
	}

	private static void Finish(Purchasable p, bool onSurface)
	{
		Transform displayRoot = DisplayRoot(p);
		Bounds bounds = BoundsOf(p.transform.Find("Final display"));
		// The bounds used from here on are in the purchase's own space and include the display's
		// rotation, scale and offset.
		bounds = PurchaseBounds(p);
		if (onSurface)
		{
			// Lifts the display so its lowest point sits at y = 0 on the purchase, then measures
			// again for the collider and prompt.
			displayRoot.localPosition += Vector3.up * (0f - bounds.min.y);
			bounds = PurchaseBounds(p);
		}
		Component hitTarget = Child(p.transform, "Purchase hit target", bounds.center);
		hitTarget.gameObject.layer = LayerMask.NameToLayer("Interactable");
		hitTarget.tag = "Interactable";
		BoxCollider collider = hitTarget.gameObject.AddComponent<BoxCollider>();
		// The trigger is padded by 0.065 on each axis and never smaller than 0.18 by 0.18 by 0.16,
		// so thin items stay easy to hit.
		collider.size = Vector3.Max(bounds.size + Vector3.one * 0.065f, new Vector3(0.18f, 0.18f, 0.16f));
		collider.isTrigger = true;
		// The prompt point sits 0.07 above the top of the item and 0.08 beyond its far z face.
		Transform prompt = Child(p.transform, "Purchase prompt", new Vector3(bounds.center.x, bounds.max.y + 0.07f, bounds.max.z + 0.08f));
		FaunaPack.Write(p, "_interactCol", collider);
		FaunaPack.Write(p, "_textTarget", prompt);
		// The outline list is rebuilt from the new display's renderers, text excluded. Audit later
		// rejects a purchase whose list is empty.
		FaunaPack.Write(p, "_modelsToOutline", displayRoot.GetComponentsInChildren<Renderer>(true).Where((Renderer r) => !r.GetComponent<TMP_Text>()).Select((Renderer r) => r.gameObject)
			.ToArray());
		// Activated only after its collider, prompt target and outline list have been written.
		p.gameObject.SetActive(true);
	}

	private static Bounds PurchaseBounds(Purchasable p)
	{
		Transform displayRoot = DisplayRoot(p);
		Bounds bounds = BoundsOf(displayRoot);
		Bounds result = default(Bounds);
		bool first = true;
		for (int i = 0; i < 8; i++)
		{
			// Transforms the eight corners of the display-local bounds through the display root
			// into the purchase's local space. The box therefore reflects how Normalize rotated,
			// scaled and moved the display.
			Vector3 point = displayRoot.localToWorldMatrix.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, new Vector3(((i & 1) == 0) ? (-1f) : 1f, ((i & 2) == 0) ? (-1f) : 1f, ((i & 4) == 0) ? (-1f) : 1f)));
			point = p.transform.InverseTransformPoint(point);
			if (first)
			{
				result = new Bounds(point, Vector3.zero);
				first = false;
			}
			else
			{
				result.Encapsulate(point);
			}
		}
		return result;
	}

	internal static string ServiceTitle(byte action)
	{
		// Action 30 is the ammo HUD, action 20 is slot 8 and any other action is slot 9. Each text
		// is passed as a Russian and an English variant.
		if (action != 30)
		{
			return RustwaterServices.Text("Слот ", "Slot ") + ((action == 20) ? "8" : "9");
		}
		return RustwaterServices.Text("Патроны HUD", "Ammo HUD");
	}

	private static void AddService(Transform root, byte action, float depth)
	{
		// Maps action 30 to slot 0, action 20 to slot 1 and anything else to slot 2, giving x =
		// -0.9, 0 and 0.9.
		int slot = ((action == 30) ? 0 : ((action != 20) ? 2 : 1));
		// Services sit 0.02 nearer than the back-edge line CounterPosition starts from, and 0.44
		// further along z than the first row of counter items.
		Transform serviceRoot = Child(root, "JALTANIX service " + action, new Vector3((slot - 1) * 0.9f, 0.955f, 1.2f + depth * 0.5f - 0.18f));
		// Kept inactive while the service is set up and registered, then activated at the end.
		serviceRoot.gameObject.SetActive(false);
		RustwaterFurniture.ServiceCase(serviceRoot, RustwaterHubAssets.Steel, RustwaterHubAssets.Trim, RustwaterHubAssets.Accent);
		Component hitTarget = Child(serviceRoot, "Service hit target", new Vector3(0f, 0.14f, 0f));
		hitTarget.gameObject.layer = LayerMask.NameToLayer("Interactable");
		hitTarget.tag = "Interactable";
		BoxCollider collider = hitTarget.gameObject.AddComponent<BoxCollider>();
		collider.size = new Vector3(0.5f, 0.3f, 0.32f);
		collider.isTrigger = true;
		RustwaterServicePurchasable service = serviceRoot.gameObject.AddComponent<RustwaterServicePurchasable>();
		service.Action = action;
		// Price comes from the same action mapping. Under a culture that groups with commas, "N0"
		// turns 12500 into "$12,500".
		service.Price = ((action == 30) ? RustwaterServices.AmmoHudPrice : ((action == 20) ? RustwaterEconomy.Pocket8 : RustwaterEconomy.Pocket9));
		service.PriceText = "$" + service.Price.ToString("N0");
		service.Title = ServiceTitle(action);
		Transform title = new GameObject("Localized service title", new Type[1] { typeof(RectTransform) }).transform;
		title.SetParent(serviceRoot, false);
		title.localPosition = new Vector3(0f, 0.12f, 0.15f);
		title.localRotation = Quaternion.Euler(0f, 180f, 0f);
		TextMeshPro text = title.gameObject.AddComponent<TextMeshPro>();
		text.font = TMP_Settings.defaultFontAsset;
		text.fontSize = 0.7f;
		text.enableAutoSizing = true;
		text.fontSizeMin = 0.45f;
		text.fontSizeMax = 0.8f;
		text.alignment = TextAlignmentOptions.Center;
		text.textWrappingMode = TextWrappingModes.NoWrap;
		text.rectTransform.sizeDelta = new Vector2(0.38f, 0.14f);
		text.color = new Color(0.91f, 0.91f, 0.84f);
		RustwaterServiceLabel label = title.gameObject.AddComponent<RustwaterServiceLabel>();
		label.Action = action;
		label.Price = service.PriceText;
		FaunaPack.Write(service, "_interactCol", collider);
		FaunaPack.Write(service, "_textTarget", title);
		FaunaPack.Write(service, "_modelsToOutline", serviceRoot.GetComponentsInChildren<MeshRenderer>(true).Where((MeshRenderer r) => !r.GetComponent<TMP_Text>()).Select((MeshRenderer r) => r.gameObject)
			.ToArray());
		RustwaterServices.RegisterCounter(action, serviceRoot);
		serviceRoot.gameObject.SetActive(true);
	}

	private static void AddAttachmentTag(Purchasable p, AttachmentInfo info)
	{
		// Renames the current display so that the next DisplayRoot call creates a new "Final
		// display". The old display then becomes a child of the new one, alongside the tag.
		Transform box = DisplayRoot(p);
		box.name = "Native attachment box";
		Transform displayRoot = DisplayRoot(p);
		box.SetParent(displayRoot, false);
		// Measured after the reparenting, so the tag is placed against the box's current
		// footprint, just beyond its far z face.
		Bounds bounds = PurchaseBounds(p);
		Transform tag = Child(displayRoot, "Clipped attachment label", new Vector3(0f, bounds.min.y, bounds.max.z + 0.015f));
		RustwaterFurniture.Piece(tag, "Folded tag foot", new Vector3(0f, 0.012f, 0f), new Vector3(0.42f, 0.024f, 0.065f), RustwaterHubAssets.Steel);
		RustwaterFurniture.Piece(tag, "Metal tag", new Vector3(0f, 0.12f, 0.01f), new Vector3(0.42f, 0.22f, 0.018f), RustwaterHubAssets.Trim);
		RustwaterFurniture.Piece(tag, "Tag clip", new Vector3(0f, 0.23f, 0.024f), new Vector3(0.045f, 0.025f, 0.02f), RustwaterHubAssets.Steel);
		// Turns off any colliders the tag pieces bring so they do not interfere with the
		// purchase's hit target.
		foreach (Collider collider in tag.GetComponentsInChildren<Collider>(true))
		{
			collider.enabled = false;
		}
		GameObject label = new GameObject("Localized attachment label", new Type[1] { typeof(RectTransform) });
		label.transform.SetParent(tag, false);
		label.transform.localPosition = new Vector3(0f, 0.12f, 0.021f);
		label.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
		TextMeshPro text = label.AddComponent<TextMeshPro>();
		text.font = TMP_Settings.defaultFontAsset;
		text.fontSize = 0.55f;
		text.enableAutoSizing = false;
		text.textWrappingMode = TextWrappingModes.Normal;
		text.overflowMode = TextOverflowModes.Ellipsis;
		text.alignment = TextAlignmentOptions.Center;
		// The text area of 0.4 by 0.2 sits inside the 0.42 by 0.22 metal tag. Longer names wrap
		// and are cut off with an ellipsis.
		text.rectTransform.sizeDelta = new Vector2(0.4f, 0.2f);
		text.color = new Color(0.95f, 0.93f, 0.82f);
		label.AddComponent<RustwaterAttachmentLabel>().Info = info;
	}

	private static void Audit(Transform root, int rods, int weapons, int baits)
	{
		int purchases = root.GetComponentsInChildren<Purchasable>(true).Length;
		foreach (Purchasable p in root.GetComponentsInChildren<Purchasable>(true))
		{
			// Every purchase under the vendors root must have an interaction collider and a
			// non-empty outline list, or the whole build throws.
			if (!FaunaPack.Read<Collider>(p, "_interactCol") || FaunaPack.Read<GameObject[]>(p, "_modelsToOutline").Length == 0)
			{
				throw new InvalidOperationException("Incomplete shop purchase " + p.name);
			}
		}
		// Counts only enabled colliders on the "Level" layer, for the log line.
		int structural = root.GetComponentsInChildren<Collider>(true).Count((Collider c) => c.enabled && c.gameObject.layer == LayerMask.NameToLayer("Level"));
		Debug.Log("[JALTANIX hub] final vendors: gunCounters=1 baitCounters=1 rods=" + rods + " firearms=" + weapons + " baits=" + baits + " purchases=" + purchases + " structuralColliders=" + structural);
	}
}
