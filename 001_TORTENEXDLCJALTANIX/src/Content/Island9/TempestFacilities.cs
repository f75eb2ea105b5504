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

            var ot = SceneManager.GetSceneByName("Island4");
            // Island4 is loaded only when it is not already loaded, and it is unloaded again later
            // only in that case.
            bool borrowedOt = !ot.isLoaded;
            if (borrowedOt) yield return SceneManager.LoadSceneAsync("Island4", new LoadSceneParameters(LoadSceneMode.Additive, LocalPhysicsMode.Physics3D)); ot = SceneManager.GetSceneByName("Island4");
            try
            {
                var oldGrill = ot.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<GrillBox>(true)).FirstOrDefault();
                if (!oldGrill) throw new InvalidOperationException("Missing native grill");
                // The grill's parent is cloned, when there is one, so the whole fixture comes
                // along. It is kept inactive until it has been assembled.
                var stripped = UnityEngine.Object.Instantiate(oldGrill.transform.parent ? oldGrill.transform.parent.gameObject : oldGrill.gameObject);
                stripped.SetActive(false); stripped.name = "Tempest native grill";
                // The clone is moved out of Island4 so it survives that scene being unloaded.
                SceneManager.MoveGameObjectToScene(stripped, pack.Island.gameObject.scene); stripped.transform.SetParent(pack.Island, true);
                TORTENEX.DLC.JALTANIX.Progression.JaltanixCookingStation.Assemble(stripped, pack.Island, pack.Position("Grill"), Quaternion.identity); stripped.SetActive(true);
                foreach (var grill in stripped.GetComponentsInChildren<GrillBox>(true))
                {
                    var unlock = AccessTools.Method(typeof(GrillBox), "OnUnlockedGrill");
                    unlock.Invoke(grill, null);
                }
            }
            finally { JaltanixIslandCompatibility.RestoreAfterBorrow(pack.Island); }
            if (borrowedOt && ot.IsValid() && ot.isLoaded) yield return SceneManager.UnloadSceneAsync(ot);
            JaltanixIslandCompatibility.RestoreAfterBorrow(pack.Island);

            var oldNell = new GameObject("JALTANIX_Roulette_Spawn").transform;
            oldNell.SetParent(pack.Island, false); oldNell.localPosition = new Vector3(-226f, 8.2f, -182f); oldNell.localRotation = Quaternion.Euler(0, 180f, 0);
            var slot = new GameObject("JALTANIX_SlotMachine_Spawn").transform;
            slot.SetParent(pack.Island, false); slot.localPosition = new Vector3(-216f, 8.2f, -182f); slot.localRotation = Quaternion.Euler(0, 180f, 0);
            var guns = gameObject.AddComponent<RustwaterVanillaFacilities>();
            guns.CasinoOnly = true; guns.Island = pack.Island;
            // The roulette spawn also serves as the Plaza anchor.
            guns.Nell = oldNell;
            guns.Gun = slot;
            guns.Plaza = oldNell;
        }
    }
}
