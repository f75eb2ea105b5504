// Stand-in for BepInEx's chainloader: loads each plug-in assembly and adds its [BepInPlugin] type to a new GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using Mono.Cecil;
using UnityEngine;

namespace JALTANIX.Host
{
    public static class Chainloader
    {
        /// <summary>
        /// Loads every plug-in in <paramref name="plugins"/> as BepInEx orders them: the [BepInPlugin] types are read
        /// from the files without loading them and started by GUID, each assembly loaded just before its first plug-in.
        /// Awake runs inside AddComponent, as in Unity.
        /// </summary>
        public static List<BaseUnityPlugin> Load(string plugins)
        {
            var found = new List<(string Guid, string Type, string File)>();
            foreach (var file in Directory.GetFiles(plugins, "*.dll"))
                using (var module = ModuleDefinition.ReadModule(file))
                    foreach (var type in module.Types)
                    {
                        var plugin = type.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == typeof(BepInPlugin).FullName);
                        if (plugin != null) found.Add(((string)plugin.ConstructorArguments[0].Value, type.FullName, file));
                    }
            var started = new List<BaseUnityPlugin>();
            var loaded = new Dictionary<string, Assembly>();
            foreach (var (guid, type, file) in found.OrderBy(p => p.Guid, StringComparer.InvariantCultureIgnoreCase))
            {
                if (!loaded.TryGetValue(file, out var assembly)) loaded[file] = assembly = Resolve(file);
                var owner = new GameObject(guid);
                UnityEngine.Object.DontDestroyOnLoad(owner);
                started.Add((BaseUnityPlugin)owner.AddComponent(assembly.GetType(type)));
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
