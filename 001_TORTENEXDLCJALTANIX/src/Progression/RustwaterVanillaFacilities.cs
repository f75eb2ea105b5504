/*
 * Lifts native facilities from the game's Island5 and Island4 scenes into the Rustwater island:
 * from Island4 a grill, the roulette casino and the slot machine, and from Island5 the shop
 * objects handed to RustwaterNativeShop. Start loads a scene additively only if it is not already
 * open. It then moves the chosen objects into an inactive holder under Island, rebuilds statically
 * batched renderers and positions everything from spawn markers or the Nell and Gun anchors. Only
 * the scenes it loaded itself are unloaded. After that the holder is activated, and the slot
 * singleton and grills are reinitialized by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TORTENEX.DLC.JALTANIX.Content.Fauna;

namespace TORTENEX.DLC.JALTANIX.Progression
{
    /// <summary>
    /// Callers assign the anchor transforms before Start runs. Nell is read on every full-setup
    /// placement path, while Gun and Plaza refine the roulette position when present.
    /// </summary>
    internal sealed class RustwaterVanillaFacilities : MonoBehaviour
    {
        internal Transform Island;
        internal Transform Nell;
        internal Transform Gun;
        internal Transform Plaza;
        /// <summary>
        /// When set, the grill and the Island5 shop are skipped. Without spawn markers, the
        /// roulette then takes Nell's pose and the slot machine takes Gun's.
        /// </summary>
        internal bool CasinoOnly;

        private IEnumerator Start()
        {
            // Holds only the scenes this coroutine loaded, so a scene that was already open is
            // left loaded at the end.
            List<Scene> borrowed = new List<Scene>();
            // Captured before anything is borrowed and re-read after Island5 loads if still empty.
            // It only decides the name given to the moved casino and the final log entry.
            LocalCasino preExistingCasino = LocalCasino.Instance;
            Scene island5 = default;
            yield return EnsureScene("Island5", borrowed, s => island5 = s);
            if (!island5.IsValid() || !island5.isLoaded)
            {
                Debug.LogError("[JALTANIX] Native Island5 shop scene unavailable");
                yield break;
            }
            if (!preExistingCasino) preExistingCasino = LocalCasino.Instance;
            Scene island4 = default;
            yield return EnsureScene("Island4", borrowed, s => island4 = s);
            if (!island4.IsValid() || !island4.isLoaded)
            {
                Debug.LogError("[JALTANIX] Native Island4 facility scene unavailable");
                yield break;
            }
            // Waits one more frame after both scenes report loaded before their root objects are
            // searched.
            yield return null;
            GameObject[] roots = island5.GetRootGameObjects();
            GameObject[] roots4 = island4.GetRootGameObjects();
            GrillBox sourceGrill = roots4.SelectMany(r => r.GetComponentsInChildren<GrillBox>(true)).FirstOrDefault();
            LocalCasino sourceCasino = roots4.SelectMany(r => r.GetComponentsInChildren<LocalCasino>(true)).FirstOrDefault();
            // A live casino singleton wins over Island4's copy, so an already running casino is
            // the one moved and reused.
            LocalCasino casinoForRoulette = LocalCasino.Instance ? LocalCasino.Instance : sourceCasino;
            SlotMachine sourceSlot = roots4.SelectMany(r => r.GetComponentsInChildren<SlotMachine>(true)).FirstOrDefault();
            if (sourceSlot)
            {
                // The prize list is rebuilt from the current item definitions looked up by ID. It
                // drops null entries, the item with ID 216 and quest items. The result is written
                // to both the instance field and the static property's backing field so both views
                // hold the same array.
                Item[] slotItems = FaunaPack.Read<Item[]>(sourceSlot, "_availableItems")
                    .Where(i => i).Select(i => GameInfo.IDToItem(i.ID))
                    .Where(i => i && i.ID != 216 && !i.IsQuestItem).ToArray();
                FaunaPack.Write(sourceSlot, "_availableItems", slotItems);
                AccessTools.Field(typeof(SlotMachine), "<AvailableItems>k__BackingField").SetValue(null, slotItems);
            }
            Transform rouletteSource = roots4.SelectMany(r => r.GetComponentsInChildren<Transform>(true))
                .FirstOrDefault(t => t.name == "RouletteTable");
            // Captures the slot machine's rotation relative to the Island4 roulette table.
            // Applying rouletteHolder.rotation * slotRoll later keeps that relative facing after
            // the table is turned.
            Quaternion slotRoll = sourceSlot && rouletteSource
                ? Quaternion.Inverse(rouletteSource.rotation) * sourceSlot.transform.rotation
                : Quaternion.identity;
            GameObject holder = new GameObject("JALTANIX V8 native facilities and shop");
            // The holder starts inactive so moved objects stay dormant while they are placed and
            // while the borrowed scenes unload. It is switched on only after that.
            holder.SetActive(false);
            holder.transform.SetParent(Island, false);
            // The operators group as (not CasinoOnly and no grill) or no casino. A missing grill
            // therefore matters only when the grill is wanted, while a missing casino always skips
            // the whole block.
            if (!CasinoOnly && !sourceGrill || !casinoForRoulette) Debug.LogError("[JALTANIX] Native GrillBox / LocalCasino source missing from Island4");
            else
            {
                try
                {
                    if (!CasinoOnly)
                    {
                        // The grill's parent is moved when it exists, so the grill's sibling
                        // objects come along. The cooking station is assembled 5.2 units to Nell's
                        // right and 3 units ahead.
                        GameObject grillTree = sourceGrill.transform.parent ? sourceGrill.transform.parent.gameObject : sourceGrill.gameObject;
                        MoveNative(grillTree, holder.transform, "JALTANIX native GrillBox");
                        JaltanixCookingStation.Assemble(grillTree, Island,
                            Nell.position + Nell.right * 5.2f + Nell.forward * 3f, Nell.rotation);
                    }
                    GameObject casino = casinoForRoulette.gameObject;
                    MoveNative(casino, holder.transform, preExistingCasino ? "JALTANIX reused live Roulette Casino" : "JALTANIX native Roulette Casino");
                    Transform rouletteHolder = FaunaPack.Read<Transform>(casinoForRoulette, "_rouletteTableHolder");
                    // Exceptions in this block are caught below and logged, and the shop binding
                    // and scene unloading still run.
                    if (!rouletteHolder) throw new InvalidOperationException("Missing native roulette table holder");
                    // Centering the table holder on the casino root makes the root position handed
                    // to placement the table's position.
                    rouletteHolder.localPosition = Vector3.zero;
                    // Hides betting-box meshes and the main casino canvases by disabling their
                    // renderers and canvases, leaving the objects and scripts in place.
                    foreach (Transform tr in casino.GetComponentsInChildren<Transform>(true))
                    {
                        if (tr.name == "BettingBox")
                            foreach (Renderer r in tr.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                        if (tr.name == "MainCasinoCanvas")
                            foreach (Canvas cv in tr.GetComponentsInChildren<Canvas>(true)) cv.enabled = false;
                    }
                    RepairStaticVisuals(casino, "roulette");
                    Transform spawn = FindMarker("JALTANIX_Roulette_Spawn");
                    Vector3 toGun = Gun ? Gun.position - Nell.position : Nell.right;
                    toGun.y = 0f;
                    // The Normalize after the if always runs. The Nell.right fallback applies when
                    // the horizontal offset is under about 0.32 units (squared length below 0.1).
                    if (toGun.sqrMagnitude < .1f) toGun = Nell.right; toGun.Normalize();
                    // across is horizontal and perpendicular to the Nell-to-Gun line. Example:
                    // Nell at the origin and Gun at (10,0,0) give toGun (1,0,0), across (0,0,-1),
                    // a midpoint at (5,0,0) and candidates at z -6.5 and 6.5. The winning side is
                    // then shifted 3.4 back along toGun, to x 1.6.
                    Vector3 across = Vector3.Cross(Vector3.up, toGun).normalized;
                    Vector3 desired = ChooseDrySide(Gun ? Vector3.Lerp(Nell.position, Gun.position, .5f) : Plaza ? Plaza.position : Nell.position, across, 6.5f);
                    // The table faces along -across, whichever side ChooseDrySide picked.
                    Quaternion desiredRotation = Quaternion.LookRotation(-across, Vector3.up);
                    Vector3 desiredPosition = spawn ? spawn.position : CasinoOnly ? Nell.position : desired - toGun * 3.4f;
                    Quaternion desiredActualRotation = spawn ? spawn.rotation : CasinoOnly ? Nell.rotation : desiredRotation;
                    // The rotation is compensated by the table holder's local rotation, so a root
                    // given this rotation leaves the table itself at desiredActualRotation.
                    RustwaterPlacement.Native(casino, Island, desiredPosition, desiredActualRotation * Quaternion.Inverse(rouletteHolder.localRotation), "Table");
                    Debug.Log("[JALTANIX hub] roulette: table=" + rouletteHolder.position + " scale=" + rouletteHolder.lossyScale + " singleton=" + (LocalCasino.Instance == casinoForRoulette));
                    if (sourceSlot)
                    {
                        GameObject slot = sourceSlot.gameObject;
                        MoveNative(slot, holder.transform, "JALTANIX native SlotMachine");
                        RepairStaticVisuals(slot, "slot machine");
                        Transform spawnSlot = FindMarker("JALTANIX_SlotMachine_Spawn");
                        Transform slotModel = slot.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "SlotMachineCasino");
                        if (!slotModel) throw new InvalidOperationException("Original casino SlotMachine model missing");
                        // Switches on the model and each ancestor up to, but not including, the
                        // holder, which stays off until the borrowed scenes are unloaded.
                        for (Transform t = slotModel; t && t != holder.transform; t = t.parent) t.gameObject.SetActive(true);
                        // Without a marker, the slot sits 3.4 units to the table's right with the
                        // relative rotation from Island4. In CasinoOnly mode it takes Gun's pose
                        // instead.
                        RustwaterPlacement.Native(slot, Island, spawnSlot ? spawnSlot.position : CasinoOnly ? Gun.position : rouletteHolder.position + rouletteHolder.right * 3.4f,
                            spawnSlot ? spawnSlot.rotation : CasinoOnly ? Gun.rotation : rouletteHolder.rotation * slotRoll, "SlotMachineCasino");
                        Debug.Log("[JALTANIX hub] original SlotMachine restored: world=" + slot.transform.position + " colliders=" + slot.GetComponentsInChildren<Collider>(true).Length);
                    }
                    else Debug.LogError("[JALTANIX hub] Missing original SlotMachine in Island4");
                }
                catch (Exception e) { Debug.LogError("[JALTANIX hub] native facility setup failed: " + e); }
            }
            // Runs before the unload loop because roots belongs to the borrowed Island5 scene.
            if (!CasinoOnly) RustwaterNativeShop.BindVanilla(holder.transform, roots, Gun, Nell);
            // Each unload is awaited in turn before the next one starts.
            foreach (Scene sceneToUnload in borrowed)
                if (sceneToUnload.IsValid() && sceneToUnload.isLoaded) yield return SceneManager.UnloadSceneAsync(sceneToUnload);
            // Island may have been destroyed during the waits. In that case the holder is
            // destroyed instead of activated.
            if (!Island) { Destroy(holder); yield break; }
            Content.Island7.JaltanixIslandCompatibility.RestoreAfterBorrow(Island);
            holder.SetActive(true);
            // Skipped if setup threw before the slot reached the holder. If the static _instance
            // or SlotDestroyTarget points elsewhere, Awake and Start are replayed by reflection so
            // they refer to this slot. UpdatePrizesText runs either way.
            if (sourceSlot && sourceSlot.transform.IsChildOf(holder.transform))
            {
                SlotMachine live = (SlotMachine)AccessTools.Field(typeof(SlotMachine), "_instance").GetValue(null);
                Transform target = FaunaPack.Read<Transform>(sourceSlot, "_slotDestroyTarget");
                if (live != sourceSlot || SlotMachine.SlotDestroyTarget != target)
                {
                    AccessTools.Method(typeof(SlotMachine), "Awake").Invoke(sourceSlot, null);
                    AccessTools.Method(typeof(SlotMachine), "Start").Invoke(sourceSlot, null);
                }
                AccessTools.Method(typeof(SlotMachine), "UpdatePrizesText").Invoke(sourceSlot, null);
                Debug.Log("[JALTANIX hub] slot ready: active=" + sourceSlot.gameObject.activeInHierarchy +
                    " singleton=" + ((SlotMachine)AccessTools.Field(typeof(SlotMachine), "_instance").GetValue(null) == sourceSlot) +
                    " prizes=" + (SlotMachine.AvailableItems == null ? 0 : SlotMachine.AvailableItems.Length));
            }
            foreach (Transform t in holder.GetComponentsInChildren<Transform>(true))
                if (t.name == "JALTANIX final gun shop" || t.name == "JALTANIX final bait counter")
                    Debug.Log("[JALTANIX hub] active shop: " + t.name + " active=" + t.gameObject.activeInHierarchy +
                        " world=" + t.position + " scale=" + t.lossyScale + " renderers=" +
                        t.GetComponentsInChildren<Renderer>().Count(r => r.enabled));
            // Each moved grill has OnUnlockedGrill invoked directly through reflection.
            foreach (GrillBox g in holder.GetComponentsInChildren<GrillBox>(true))
                AccessTools.Method(typeof(GrillBox), "OnUnlockedGrill").Invoke(g, null);
            // One frame passes before each Purchasable's interaction collider is checked against
            // Interactable.Get.
            yield return null;
            int total = 0, registered = 0;
            foreach (Purchasable p in holder.GetComponentsInChildren<Purchasable>(true))
            {
                total++;
                Collider col = FaunaPack.Read<Collider>(p, "_interactCol");
                // A Purchasable counts as registered only when its collider resolves back to that
                // same Purchasable.
                if (col && Interactable.Get(col) == p) registered++;
            }
            Debug.Log("[JALTANIX hub] runtime: grills=" + holder.GetComponentsInChildren<GrillBox>(true).Length +
                " roulette=" + holder.GetComponentsInChildren<LocalCasino>(true).Length +
                " reusedCasino=" + (preExistingCasino ? "yes" : "no") +
                " slotMachine=" + holder.GetComponentsInChildren<SlotMachine>(true).Length +
                " purchases=" + total + " registered=" + registered);
            if (registered != total) Debug.LogWarning("[JALTANIX] Some cloned Purchasables did not register: " + registered + "/" + total);
        }

        private static void MoveNative(GameObject obj, Transform parent, string name)
        {
            // A null object is ignored. Unity moves only root objects between scenes, so the
            // object is detached first. Keeping world position through both reparenting steps
            // leaves its world pose unchanged.
            if (!obj) return;
            obj.name = name;
            obj.transform.SetParent(null, true);
            SceneManager.MoveGameObjectToScene(obj, parent.gameObject.scene);
            obj.transform.SetParent(parent, true);
        }

        internal static void RepairStaticVisuals(GameObject root, string tag)
        {
            if (!root) return;
            int repaired = 0;
            // Iterates over a snapshot because repaired copies are added as children of the
            // renderers being visited.
            foreach (Renderer original in root.GetComponentsInChildren<Renderer>(true).ToArray())
            {
                // Disabled renderers, particle renderers, earlier repair copies and renderers
                // outside a static batch are skipped.
                if (!original || !original.enabled || original is ParticleSystemRenderer) continue;
                if (original.gameObject.name.StartsWith("JALTANIX V8 repaired ")) continue;
                if (!original.isPartOfStaticBatch) continue;
                SkinnedMeshRenderer skinned = original as SkinnedMeshRenderer;
                MeshFilter filter = original.GetComponent<MeshFilter>();
                Mesh mesh = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                // A renderer with no mesh is disabled and not copied.
                if (!mesh) { original.enabled = false; continue; }
                // For batched mesh renderers the filter's mesh is replaced by one looked up by
                // renderer name, then by the MeshCollider mesh. If neither exists, the method
                // throws, which aborts the rest of the facility setup in Start.
                if (original.isPartOfStaticBatch && !skinned)
                {
                    Mesh fallback = RustwaterHubAssets.OriginalMesh(original.name);
                    MeshCollider meshCollider = original.GetComponent<MeshCollider>();
                    if (!fallback && meshCollider) fallback = meshCollider.sharedMesh;
                    if (!fallback)
                        throw new InvalidOperationException("Missing original static mesh for " + tag + ": " + original.name);
                    mesh = fallback;
                }
                // The copy is a child with an identity local transform, so it renders at the
                // original's pose with the same layer and materials. The original is then
                // disabled.
                GameObject copy = new GameObject("JALTANIX V8 repaired " + original.gameObject.name);
                copy.transform.SetParent(original.transform, false);
                copy.layer = original.gameObject.layer;
                if (skinned)
                {
                    SkinnedMeshRenderer renderer = copy.AddComponent<SkinnedMeshRenderer>();
                    renderer.sharedMesh = mesh;
                    renderer.sharedMaterials = original.sharedMaterials;
                    renderer.bones = skinned.bones;
                    renderer.rootBone = skinned.rootBone;
                    renderer.localBounds = skinned.localBounds;
                }
                else
                {
                    copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                    copy.AddComponent<MeshRenderer>().sharedMaterials = original.sharedMaterials;
                }
                original.enabled = false;
                repaired++;
            }
            if (repaired > 0) Debug.Log("[JALTANIX] V8 repaired " + repaired + " stale " + tag + " renderer(s)");
        }

        /// <summary>
        /// Reports the scene through a callback because a coroutine cannot return a value. An
        /// already loaded scene is passed back without being marked as borrowed. A null load
        /// request yields default, which Start treats as unavailable. LocalPhysicsMode.Physics3D
        /// gives the loaded scene its own 3D physics scene.
        /// </summary>
        private IEnumerator EnsureScene(string name, List<Scene> borrowed, Action<Scene> set)
        {
            Scene found = SceneManager.GetSceneByName(name);
            if (!found.isLoaded)
            {
                AsyncOperation load = SceneManager.LoadSceneAsync(name, new LoadSceneParameters(LoadSceneMode.Additive, LocalPhysicsMode.Physics3D));
                if (load == null) { set(default); yield break; }
                yield return load;
                found = SceneManager.GetSceneByName(name);
                borrowed.Add(found);
            }
            set(found);
        }

        private Transform FindMarker(string name)
        {
            // Includes inactive children and returns the first name match, or null when Island is
            // gone or no marker matches.
            return Island ? Island.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t && t.name == name) : null;
        }

        private static Vector3 ChooseDrySide(Vector3 middle, Vector3 perpendicular, float distance)
        {
            Vector3 right; bool rightDry = DryPoint(middle + perpendicular * distance, out right);
            Vector3 left; bool leftDry = DryPoint(middle - perpendicular * distance, out left);
            // When both sides are dry the higher ground point wins. If neither is dry, the
            // midpoint is grounded when dry and otherwise returned unchanged.
            if (rightDry && leftDry) return right.y >= left.y ? right : left;
            if (rightDry) return right;
            if (leftDry) return left;
            Vector3 fallback; return DryPoint(middle, out fallback) ? fallback : middle;
        }
        private static bool DryPoint(Vector3 desired, out Vector3 ground)
        {
            ground = desired;
            RaycastHit hit;
            // Casts from 35 units above the point and 80 units down, so ground up to 45 below is
            // found. Only LevelLayer is hit, and triggers are ignored.
            if (!Physics.Raycast(desired + Vector3.up * 35f, Vector3.down, out hit, 80f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) return false;
            // Hits less than 0.25 above WaterHeight count as wet. On any failure ground stays at
            // the input point.
            if (hit.point.y < WaterManager.WaterHeight + .25f) return false;
            ground = hit.point; return true;
        }

        internal static void PlaceOnDryGround(GameObject obj, Vector3 desired, Quaternion rotation)
        {
            // Rotation is set first so the combined renderer bounds reflect the final orientation.
            obj.transform.rotation = rotation;
            Renderer[] visuals = obj.GetComponentsInChildren<Renderer>(true);
            Bounds b = new Bounds(); bool found = false;
            foreach (Renderer r in visuals)
                if (r && r.enabled) { if (!found) { b = r.bounds; found = true; } else b.Encapsulate(r.bounds); }
            // sink is the pivot's height above the lowest visual point. It is zero when the bounds
            // center lies 80 units or more from the pivot. Example: pivot y 10 and bounds min y
            // 9.2 give 0.8, so on dry ground at y 3 the pivot goes to 3.8.
            float sink = found && Vector3.Distance(b.center, obj.transform.position) < 80f ? obj.transform.position.y - b.min.y : 0f;
            // Without dry ground the requested height is kept, and x and z always come from
            // desired.
            float y = DryPoint(desired, out Vector3 ground) ? ground.y + sink : desired.y;
            obj.transform.position = new Vector3(desired.x, y, desired.z);
        }
    }
}
