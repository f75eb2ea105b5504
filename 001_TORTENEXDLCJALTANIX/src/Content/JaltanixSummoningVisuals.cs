/*
 * Supplies prefabs and icon meshes for five summoning IDs from a bundle beside the assembly. The
 * bundle opens on first use. Contains gates which IDs this class handles.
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
internal static class JaltanixSummoningVisuals {
 static AssetBundle bundle;
 /// <summary>
 /// The path is the folder, then the name, then the ID. For example, Prefab(168) loads
 /// ".../SummoningRework/Creature168.prefab" and Icon(168) loads ".../Icon168.asset". Missing items
 /// throw.
 /// </summary>
 static T Load<T>(byte id,string name) where T:UnityEngine.Object{if(!bundle){bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(JaltanixSummoningVisuals).Assembly.Location),"tortenex_dlc_jaltanix_summoning.bundle"));if(!bundle)throw new InvalidOperationException("Missing summoning models bundle");}T x=bundle.LoadAsset<T>("Assets/TORTENEX_DLC_JALTANIX/SummoningRework/"+name+id+(typeof(T)==typeof(Mesh)?".asset":".prefab"));if(!x)throw new InvalidOperationException("Missing summoning model "+id);return x;}
 internal static bool Contains(byte id){return id==143||id==168||id==169||id==174||id==175;}
 internal static GameObject Prefab(byte id){return Load<GameObject>(id,"Creature");}
 internal static Mesh Icon(byte id){return Load<Mesh>(id,"Icon");}
}
}
