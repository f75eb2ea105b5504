/*
 * Loads the salvage magnet prefab and its icon mesh from a bundle file that sits beside the mod
 * assembly. The bundle opens on the first request and stays open for later calls.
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
internal static class JaltanixMagnetVisuals {
 static AssetBundle bundle;
 /// <summary>
 /// Unity's overloaded truth test also treats a destroyed bundle as absent, so the bundle is
 /// reloaded. A missing bundle or asset throws instead of returning null.
 /// </summary>
 static T Load<T>(string name) where T:UnityEngine.Object{if(!bundle)bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(JaltanixMagnetVisuals).Assembly.Location),"tortenex_dlc_jaltanix_magnet.bundle"));if(!bundle)throw new InvalidOperationException("Missing salvage magnet bundle");T x=bundle.LoadAsset<T>("Assets/TORTENEX_DLC_JALTANIX/SalvageMagnet/"+name);if(!x)throw new InvalidOperationException("Missing magnet asset "+name);return x;}
 internal static GameObject Prefab(){return Load<GameObject>("Creature176.prefab");}
 internal static Mesh Icon(){return Load<Mesh>("Icon176.asset");}
}
}
