/*
 * Serves creature prefabs and icon meshes for a fixed set of byte IDs from a lazily opened bundle.
 * Callers check Contains first. Prefab and Icon then build the asset path from the ID.
 */
using System;
using FishNet.Managing;
using FishNet.Object;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using UnityEngine.Localization;
using TMPro;
using Newtonsoft.Json;
using HarmonyLib;

namespace TORTENEX.DLC.JALTANIX.Content {
internal static class JaltanixSalvageVisuals {
 static AssetBundle bundle;
 /// <summary>
 /// IDs below 150 resolve under Island8 and the rest under Island9. Meshes use .asset and prefabs
 /// .prefab. For example, Icon(133) loads ".../Island8/Icon133.asset" and Prefab(166) loads
 /// ".../Island9/Creature166.prefab".
 /// </summary>
 static T Load<T>(byte id,string leaf)where T:UnityEngine.Object{if(!bundle){string path=Path.Combine(Path.GetDirectoryName(typeof(JaltanixSalvageVisuals).Assembly.Location),"tortenex_dlc_jaltanix_salvage_quality.bundle");bundle=AssetBundle.LoadFromFile(path);if(!bundle)throw new InvalidOperationException("Missing salvage quality bundle: "+path);}T x=bundle.LoadAsset<T>("Assets/TORTENEX_DLC_JALTANIX/Island"+(id<150?8:9)+"/"+leaf+id+(typeof(T)==typeof(Mesh)?".asset":".prefab"));if(!x)throw new InvalidOperationException("Missing salvage quality model "+id);return x;}
 /// <summary>
 /// Covers 132–139 and 165–167 inclusive, eleven IDs in all. Load does not check this range itself.
 /// </summary>
 internal static bool Contains(byte id)=>id>=132&&id<=139||id>=165&&id<=167;
 internal static GameObject Prefab(byte id)=>Load<GameObject>(id,"Creature");
 internal static Mesh Icon(byte id)=>Load<Mesh>(id,"Icon");
}
}
