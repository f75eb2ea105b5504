/*
 * Adds a Harmony postfix to MakeSolid(Scene) on the MapLoaderPlugin type in the given loader
 * assembly. After the loader has processed the JALTANIX_Island_08 scene, each root named
 * IslandHolder goes to LuminousWaterCollisionRules.Apply, and a log line records how many
 * colliders were disabled.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island8
{
    internal static class LuminousWaterCollision
    {
        internal static void Install(Harmony patch, Assembly loader)
        {
            // GetType with throwOnError true throws when the type is absent; a missing method
            // yields null and is reported just below.
            var makeSolid = AccessTools.Method(loader.GetType("MapLoaderPlugin", true), "MakeSolid",
                new[] { typeof(UnityEngine.SceneManagement.Scene) });
            if (makeSolid == null) throw new System.MissingMethodException("Supported TORTENEXMapLoader.MakeSolid(Scene) missing");
            // Priority.Last orders this postfix after other postfixes on the same method.
            patch.Patch(makeSolid, postfix: new HarmonyMethod(typeof(LuminousWaterCollision), "AfterSolid") { priority = Priority.Last });
        }

        /// <summary>
        /// Harmony binds __0 to the first argument of the patched method, the scene just made
        /// solid.
        /// </summary>
        private static void AfterSolid(UnityEngine.SceneManagement.Scene __0)
        {
            if (__0.name != "JALTANIX_Island_08") return;
            foreach (var root in __0.GetRootGameObjects())
            {
                if (root.name != "IslandHolder") continue;
                var count = LuminousWaterCollisionRules.Apply(root.transform);
                if (count > 0)
                    Debug.Log("[JALTANIX Island8 water] disabled " + count + " loader-added decorative water colliders; native bait can enter central pool");
            }
        }
    }
}
