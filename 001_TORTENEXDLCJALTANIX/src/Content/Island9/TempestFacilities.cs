/*
 * Builds the island's cooking grill and casino spawn points once, when the component starts. The
 * coroutine loads Island4 additively if needed and clones the first GrillBox found there. The
 * clone goes into the pack island's scene, is assembled at the "Grill" position, and each GrillBox
 * in it is unlocked by reflection. Island4 is unloaded afterwards only if this coroutine loaded
 * it. Two spawn transforms are then created and handed to a casino-only RustwaterVanillaFacilities
 * component.
 */
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Progression;
using System;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal sealed class TempestFacilities : MonoBehaviour
    {
        IEnumerator Start()
        {
            var pack = TempestPack.Instance;

            var island4 = SceneManager.GetSceneByName("Island4");
            // Records whether Island4 was loaded here, so the unload below only releases a scene
            // this coroutine borrowed.
            bool borrowedIsland4 = !island4.isLoaded;
            // The scene handle is fetched again after the load, because the one read before
            // loading does not describe the newly loaded scene.
            if (borrowedIsland4) yield return SceneManager.LoadSceneAsync("Island4", new LoadSceneParameters(LoadSceneMode.Additive, LocalPhysicsMode.Physics3D)); island4 = SceneManager.GetSceneByName("Island4");
            try
            {
                var oldGrill = island4.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<GrillBox>(true)).FirstOrDefault();
                // The exception propagates once the finally has run, so the unload and the spawn
                // setup below never run.
                if (!oldGrill) throw new InvalidOperationException("Missing native grill");
                // Clones the grill's parent when it has one, otherwise the grill itself, so the
                // copy keeps the grill's surrounding hierarchy.
                var stripped = UnityEngine.Object.Instantiate(oldGrill.transform.parent ? oldGrill.transform.parent.gameObject : oldGrill.gameObject);
                stripped.SetActive(false); stripped.name = "Tempest native grill";
                SceneManager.MoveGameObjectToScene(stripped, pack.Island.gameObject.scene); stripped.transform.SetParent(pack.Island, true);
                TORTENEX.DLC.JALTANIX.Progression.JaltanixCookingStation.Assemble(stripped, pack.Island, pack.Position("Grill"), Quaternion.identity); stripped.SetActive(true);
                foreach (var grill in stripped.GetComponentsInChildren<GrillBox>(true))
                {
                    AccessTools.Method(typeof(GrillBox), "OnUnlockedGrill").Invoke(grill, null);
                }
            }
            finally { JaltanixIslandCompatibility.RestoreAfterBorrow(pack.Island); }
            if (borrowedIsland4 && island4.IsValid() && island4.isLoaded) yield return SceneManager.UnloadSceneAsync(island4);
            // The island is restored both before and after Island4 is unloaded.
            JaltanixIslandCompatibility.RestoreAfterBorrow(pack.Island);

            var nell = new GameObject("JALTANIX_Roulette_Spawn").transform;
            nell.SetParent(pack.Island, false); nell.localPosition = new Vector3(-226f, 8.2f, -182f); nell.localRotation = Quaternion.Euler(0, 180f, 0);
            var slot = new GameObject("JALTANIX_SlotMachine_Spawn").transform;
            slot.SetParent(pack.Island, false); slot.localPosition = new Vector3(-216f, 8.2f, -182f); slot.localRotation = Quaternion.Euler(0, 180f, 0);
            var casino = gameObject.AddComponent<RustwaterVanillaFacilities>();
            casino.CasinoOnly = true; casino.Island = pack.Island;
            casino.Nell = nell;
            casino.Gun = slot;
            // Plaza shares the roulette transform.
            casino.Plaza = nell;
        }
    }
}
