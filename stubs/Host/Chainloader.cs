// Stand-in for BepInEx's chainloader: loads each plug-in assembly and adds its [BepInPlugin] type to a new GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using UnityEngine;

namespace JALTANIX.Host
{
    public static class Chainloader
    {
        /// <summary>Loads every plug-in in <paramref name="plugins"/>; Awake runs inside AddComponent, as in Unity.</summary>
        public static List<BaseUnityPlugin> Load(string plugins)
        {
            var started = new List<BaseUnityPlugin>();
            foreach (var file in Directory.GetFiles(plugins, "*.dll"))
            {
                var assembly = Resolve(file);
                foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var owner = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
                    UnityEngine.Object.DontDestroyOnLoad(owner);
                    started.Add((BaseUnityPlugin)owner.AddComponent(type));
                }
            }
            return started;
        }

        // A plug-in that the process already knows by name (a test that references it) is taken from there.
        private static Assembly Resolve(string file)
        {
            try { return Assembly.Load(AssemblyName.GetAssemblyName(file)); }
            catch (FileNotFoundException) { return AssemblyLoadContext.Default.LoadFromAssemblyPath(file); }
        }
    }
}
