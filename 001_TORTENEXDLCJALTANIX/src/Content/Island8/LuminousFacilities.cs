/*
 * Clones a grill object out of the Island4 scene into this island and then adds a casino-only
 * facilities component. The coroutine loads Island4 additively when it is not already loaded,
 * copies the first GrillBox found there, places the copy through JaltanixCookingStation.Assemble,
 * and unloads Island4 again only if it loaded it. RestoreAfterBorrow runs both in a finally block
 * and after the unload. The facilities component is created last, so it only appears once the
 * grill work and unload have finished.
 */
using System;
using System.Collections;
using System.Linq;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TORTENEX.DLC.JALTANIX.Content.Island8
{
    internal sealed class LuminousFacilities : MonoBehaviour
    {
        private IEnumerator Start()
        {
            var pack = LuminousPack.Instance;
            var island4 = SceneManager.GetSceneByName("Island4");
            // When true, this coroutine loaded Island4 itself and is responsible for unloading it
            // afterwards.
            bool borrowed = !island4.isLoaded;
            if (borrowed)
            {
                yield return SceneManager.LoadSceneAsync("Island4", new LoadSceneParameters(LoadSceneMode.Additive, LocalPhysicsMode.Physics3D));
                // The handle fetched before loading does not refer to a loaded scene, so it is
                // looked up again once the load finishes.
                island4 = SceneManager.GetSceneByName("Island4");
            }
            try
            {
                var nativeGrill = island4.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<GrillBox>(true)).FirstOrDefault();
                if (!nativeGrill) throw new InvalidOperationException("Missing native grill");
                // Clones the grill's parent when it has one, so objects beside the GrillBox under
                // the same parent come along with it.
                var copy = UnityEngine.Object.Instantiate(nativeGrill.transform.parent ? nativeGrill.transform.parent.gameObject : nativeGrill.gameObject);
                // The copy stays inactive while it is moved, reparented and positioned, and is
                // only activated once Assemble has placed it.
                copy.SetActive(false);
                copy.name = "JALTANIX Island8 native grill";
                SceneManager.MoveGameObjectToScene(copy, pack.Island.gameObject.scene);
                copy.transform.SetParent(pack.Island, true);
                JaltanixCookingStation.Assemble(copy, pack.Island, pack.Position("Grill"), Quaternion.identity);
                copy.SetActive(true);
                foreach (var grill in copy.GetComponentsInChildren<GrillBox>(true))
                    HarmonyLib.AccessTools.Method(typeof(GrillBox), "OnUnlockedGrill").Invoke(grill, null);
            }
            finally { JaltanixIslandCompatibility.RestoreAfterBorrow(pack.Island); }
            // Only unloads a scene this coroutine borrowed; an Island4 that was already loaded is
            // left alone.
            if (borrowed && island4.IsValid() && island4.isLoaded)
                yield return SceneManager.UnloadSceneAsync(island4);
            JaltanixIslandCompatibility.RestoreAfterBorrow(pack.Island);
            var facilities = gameObject.AddComponent<RustwaterVanillaFacilities>();
            facilities.CasinoOnly = true; facilities.Island = pack.Island;
            // Nell and Plaza share the Roulette marker, while Gun uses the SlotMachine marker.
            facilities.Nell = pack.Markers["Roulette"];
            facilities.Gun = pack.Markers["SlotMachine"];
            facilities.Plaza = pack.Markers["Roulette"];
        }
    }
}
