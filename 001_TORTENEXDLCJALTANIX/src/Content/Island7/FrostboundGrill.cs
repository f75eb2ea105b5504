/*
 * Adds a working grill to the island by cloning the one found in the Island4 scene, loading
 * Island4 additively first if it is not open. The clone is moved into the island's scene, parented
 * to the island and placed in front of the fisher supply cabin through
 * JaltanixCookingStation.Assemble. It is then activated and unlocked by calling GrillBox's private
 * OnUnlockedGrill on each box. A failure anywhere in that sequence is logged and the partial clone
 * destroyed. A scene loaded here is unloaded afterwards, and RestoreAfterBorrow runs on every path
 * that gets past the load.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
    // Copies the native grill from Island4 and places it beside the fisher
    // supply cabin; the shared builder performs the assembly.
    internal sealed class FrostboundGrill : MonoBehaviour
    {
        GameObject grillRoot;
        IEnumerator Start()
        {
            FrostboundPack pack = FrostboundPack.Instance;
            // Any GrillBox already under the island, even an inactive one, ends the coroutine, so
            // repeated runs add no second grill.
            if (pack == null || !pack.Island || pack.Island.GetComponentsInChildren<GrillBox>(true).Length > 0) yield break;
            Scene source = SceneManager.GetSceneByName("Island4");
            bool borrowed = !source.isLoaded;
            if (borrowed)
            {
                AsyncOperation load = SceneManager.LoadSceneAsync("Island4", new LoadSceneParameters(LoadSceneMode.Additive, LocalPhysicsMode.Physics3D));
                if (load == null) { Debug.LogError("[JALTANIX Island7] Native grill source scene unavailable"); yield break; }
                yield return load;
                source = SceneManager.GetSceneByName("Island4");
            }
            try
            {
                GrillBox native = source.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<GrillBox>(true)).FirstOrDefault();
                if (!native) throw new InvalidOperationException("Island4 has no native GrillBox");
                // Cloning the parent, when there is one, brings along whatever sits beside the
                // GrillBox under it.
                GameObject nativeRoot = native.transform.parent ? native.transform.parent.gameObject : native.gameObject;
                grillRoot = Object.Instantiate(nativeRoot);
                grillRoot.name = "JALTANIX Island7 native grill";
                grillRoot.SetActive(false);
                SceneManager.MoveGameObjectToScene(grillRoot, pack.Island.gameObject.scene);
                grillRoot.transform.SetParent(pack.Island, true);
                Transform cabin = pack.Island.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Cabin_FisherSupply");
                if (!cabin || !cabin.Find("Floor")) throw new InvalidOperationException("Fisher supply cabin/floor missing");
                // Example: a Floor z scale of 8 gives half 4, so the grill goes at cabin-local (3,
                // 0.6, -6.5), 2.5 units beyond -half along the cabin's z axis.
                float half = cabin.Find("Floor").localScale.z * .5f;
                Vector3 p = cabin.TransformPoint(new Vector3(3f, .6f, -half - 2.5f));
                JaltanixCookingStation.Assemble(grillRoot, pack.Island, p, cabin.rotation);
                grillRoot.SetActive(true);
                foreach (GrillBox box in grillRoot.GetComponentsInChildren<GrillBox>(true))
                    AccessTools.Method(typeof(GrillBox), "OnUnlockedGrill").Invoke(box, null);
                Debug.Log("[JALTANIX Island7] Native GrillBox ready at " + grillRoot.transform.position.ToString());
            }
            catch (Exception e) { Debug.LogError("[JALTANIX Island7] Native grill bind failed: " + e); if (grillRoot) Object.Destroy(grillRoot); grillRoot = null; }
            // Only a scene this coroutine loaded itself is unloaded, and this runs after a failed
            // bind too.
            if (borrowed && source.IsValid() && source.isLoaded)
                yield return SceneManager.UnloadSceneAsync(source);
            JaltanixIslandCompatibility.RestoreAfterBorrow(pack.Island);
        }
    }
}
