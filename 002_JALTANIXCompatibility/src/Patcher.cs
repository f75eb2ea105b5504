/*
 * Rewrites the game's Assembly-CSharp module in memory so that older island code finds members
 * under legacy names and signatures. Patch wraps Apply, logging any failure as fatal and
 * rethrowing it. Apply first checks every expected type, method and field shape through Type,
 * Method, ValidateField and ValidateWrapper. Only then does it expose the TotalIslands storage,
 * add public static spawn fields, and add shorter overloads that forward to the full methods with
 * default arguments. Last, it adds a marker type so that a repeated call returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace JALTANIX.Compatibility
{
    public static class Patcher
    {
        /// <summary>
        /// Names the one assembly this patcher rewrites; a new array is built on each read.
        /// </summary>
        public static IEnumerable<string> TargetDLLs => new[] { "Assembly-CSharp.dll" };
        private static void Require(bool ok, string api) { if (!ok) throw new InvalidOperationException($"JALTANIX requires How to Fish 1.1.3 API: {api}. Compatibility was not applied; update JALTANIX before loading custom islands."); }
        /// <summary>
        /// With no match, Require throws; with more than one match, SingleOrDefault throws its own
        /// InvalidOperationException.
        /// </summary>
        private static TypeDefinition Type(ModuleDefinition m, string name) { var t = m.Types.SingleOrDefault(x => x.FullName == name); Require(t != null, name); return t; }
        /// <summary>
        /// Matches on name, static-ness, return type and the exact ordered parameter type names,
        /// and fails on zero or several matches; e.g. the IsMainIsland check accepts only one
        /// static bool IsMainIsland(byte).
        /// </summary>
        private static MethodDefinition Method(TypeDefinition t, string name, bool isStatic, string result, params string[] args) { var s = t.Methods.Where(x => x.Name == name && x.IsStatic == isStatic && x.ReturnType.FullName == result && x.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(args)).ToArray(); Require(s.Length == 1, $"{t.Name}.{name}({string.Join(",", args)})"); return s[0]; }
        public static void Patch(AssemblyDefinition assembly)
        {
            var log = BepInEx.Logging.Logger.CreateLogSource("JALTANIX 1.1.3 compatibility");
            // The exception is rethrown after logging, so the failure still reaches the caller.
            try { Apply(assembly); log.LogInfo("How to Fish 1.1.3 API verified. Legacy island ABI restored in memory; original TORTENEXMapLoader is unchanged."); }
            catch (Exception e) { log.LogFatal(e.Message); throw; }
        }
        public static void Apply(AssemblyDefinition assembly)
        {
            var m = assembly.MainModule;
            // The marker type added at the end of Apply turns a repeated call into a no-op.
            if (m.Types.Any(t => t.FullName == "JaltanixCompatibility.Runtime")) return;
            // These lookups keep no result; they only assert that members the legacy code relies
            // on exist with these exact signatures.
            var bait = Type(m, "BaitInfo"); Method(bait, "get_NameLocalized", false, "UnityEngine.Localization.LocalizedString"); Method(bait, "get_Description", false, "System.String");
            var spawn = Type(m, "SpawnManager"); var island = Type(m, "IslandManager"); var online = Type(m, "OnlineIslandManager");
            var totalIslands = Method(island, "get_TotalIslands", true, "System.Int32");
            Method(island, "set_TotalIslands", true, "System.Void", "System.Int32"); Method(island, "IsMainIsland", true, "System.Boolean", "System.Byte"); Method(spawn, "SetSpawnPoints", false, "System.Void"); Method(spawn, "TryGetInitialPlayerSpawn", true, "System.Boolean", "UnityEngine.Vector3&", "System.Single&");
            foreach (var name in new[] { "_mainPlayerSpawnPoint", "_mainBoatSpawnPoint" }) Require(spawn.Fields.Any(f => f.Name == name && f.IsStatic && f.FieldType.FullName == "UnityEngine.Transform"), "SpawnManager." + name);
            // Types are taken from existing getters, so the added fields reuse the module's own
            // references to the position and rotation types.
            var positionType = Method(spawn, "get_MainSpawnPos", true, "UnityEngine.Vector3").ReturnType; var rotationType = Method(spawn, "get__boatSpawnRot", true, "UnityEngine.Quaternion").ReturnType;
            var teleportWrapper = Method(online, "ToggleTeleportPlayers", true, "System.Void", "System.Boolean", "System.Boolean"); var spawnWrapper = Method(online, "SpawnIsland", false, "System.Void", "System.Byte", "System.Boolean", "Player", "System.Nullable`1<UnityEngine.Vector2>");
            // The storage must be the single static-field load in the getter; with no load, a
            // non-FieldDefinition operand or a non-int field the next check fails, and two loads
            // make SingleOrDefault throw.
            var totalStorage = totalIslands.Body.Instructions.Where(i => i.OpCode == Mono.Cecil.Cil.OpCodes.Ldsfld).Select(i => i.Operand as FieldDefinition).SingleOrDefault();
            Require(totalStorage != null && totalStorage.IsStatic && totalStorage.FieldType.FullName == "System.Int32", "TotalIslands storage");
            foreach (var name in new[] { "PlayerSpawnPos", "BoatSpawnPos" }) ValidateField(spawn, name, positionType);
            ValidateField(spawn, "PlayerSpawnRot", m.TypeSystem.Single); ValidateField(spawn, "BoatSpawnRot", rotationType); ValidateField(island, "TotalIslands", m.TypeSystem.Int32); ValidateWrapper(online, teleportWrapper); ValidateWrapper(online, spawnWrapper);

            var projectile = Type(m, "ProjectileManager");
            var addPlayerWeapon = Method(projectile, "AddProjectile", false, "System.Void", "Player", "WeaponInfo", "System.Boolean", "UnityEngine.Vector3", "UnityEngine.Vector3", "System.UInt32", "System.UInt32", "System.Boolean", "System.Boolean");
            var addPlayerMultiWeapon = Method(projectile, "AddProjectiles", false, "System.Void", "Player", "WeaponInfo", "System.Boolean", "UnityEngine.Vector3", "UnityEngine.Vector3[]", "System.UInt32", "System.UInt32", "System.Boolean", "System.Boolean");

            // Every check above runs before this first change, so a failed check leaves the module
            // as it was.
            var oldTotalStorage = island.Fields.FirstOrDefault(f => f.Name == "TotalIslands");
            if (oldTotalStorage != null && oldTotalStorage != totalStorage)
            {
                // A TotalIslands field already exists and has been checked to be public static
                // int, so each IslandManager instruction using the backing field is repointed to
                // it and the getter then shares that value.
                foreach (var method in island.Methods.Where(x => x.HasBody))
                    foreach (var instruction in method.Body.Instructions)
                        if (ReferenceEquals(instruction.Operand, totalStorage)) instruction.Operand = oldTotalStorage;
            }
            else
            {
                // Otherwise the backing field becomes the legacy field itself: it is renamed, its
                // access bits are cleared and it is set public; this also applies when it already
                // had the name.
                totalStorage.Name = "TotalIslands";
                totalStorage.Attributes = (totalStorage.Attributes & ~FieldAttributes.FieldAccessMask) | FieldAttributes.Public;
            }
            // Added fields have no initializer, so they start at their type's default value.
            foreach (var name in new[] { "PlayerSpawnPos", "BoatSpawnPos" }) EnsureField(spawn, name, positionType);
            EnsureField(spawn, "PlayerSpawnRot", m.TypeSystem.Single); EnsureField(spawn, "BoatSpawnRot", rotationType);
            Wrapper(online, teleportWrapper); Wrapper(online, spawnWrapper);
            ProjectileWrapper(projectile, addPlayerWeapon); ProjectileWrapper(projectile, addPlayerMultiWeapon);
            // Abstract plus sealed makes the marker a static class; its constant records the
            // applied compatibility version.
            var runtime = new TypeDefinition("JaltanixCompatibility", "Runtime", TypeAttributes.Abstract | TypeAttributes.Sealed | TypeAttributes.Public, m.TypeSystem.Object);
            runtime.Fields.Add(new FieldDefinition("Version", FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal, m.TypeSystem.String) { Constant = "1.1.3/v2" });
            m.Types.Add(runtime);
        }
        private static void ProjectileWrapper(TypeDefinition owner, MethodDefinition native)
        {
            // An eight-parameter method of the same name means the short overload already exists.
            if (owner.Methods.Any(method => method.Name == native.Name && method.Parameters.Count == 8)) return;
            var wrapper = new MethodDefinition(native.Name, MethodAttributes.Public | MethodAttributes.HideBySig, native.ReturnType);
            // Copies only the first eight parameters, dropping the last bool, which the call below
            // fills with false.
            foreach (var original in native.Parameters.Take(8)) wrapper.Parameters.Add(new ParameterDefinition(original.Name, ParameterAttributes.None, original.ParameterType));
            owner.Methods.Add(wrapper);
            var il = wrapper.Body.GetILProcessor();
            il.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            // Ldarg_0 above pushed the instance; Cecil maps each ParameterDefinition to its slot,
            // which starts at 1 for an instance method.
            foreach (var argument in wrapper.Parameters) il.Emit(Mono.Cecil.Cil.OpCodes.Ldarg, argument);
            il.Emit(Mono.Cecil.Cil.OpCodes.Ldc_I4_0); il.Emit(Mono.Cecil.Cil.OpCodes.Call, native); il.Emit(Mono.Cecil.Cil.OpCodes.Ret);
        }
        /// <summary>
        /// Accepts no field of that name, or exactly one public static field whose type name
        /// matches; duplicates or any other shape fail.
        /// </summary>
        private static void ValidateField(TypeDefinition type, string name, TypeReference fieldType) { var fields = type.Fields.Where(f => f.Name == name).ToArray(); Require(fields.Length <= 1 && (fields.Length == 0 || (fields[0].IsStatic && fields[0].IsPublic && fields[0].FieldType.FullName == fieldType.FullName)), $"{type.Name}.{name} legacy field type"); }
        private static void EnsureField(TypeDefinition type, string name, TypeReference fieldType) { if (!type.Fields.Any(f => f.Name == name)) type.Fields.Add(new FieldDefinition(name, FieldAttributes.Public | FieldAttributes.Static, fieldType)); }
        /// <summary>
        /// An existing one-parameter overload must match the full method's static-ness, return type
        /// and first parameter type, since Wrapper then adds none of its own.
        /// </summary>
        private static void ValidateWrapper(TypeDefinition type, MethodDefinition native) { var methods = type.Methods.Where(m => m.Name == native.Name && m.Parameters.Count == 1).ToArray(); Require(methods.Length <= 1 && (methods.Length == 0 || (methods[0].IsStatic == native.IsStatic && methods[0].ReturnType.FullName == native.ReturnType.FullName && methods[0].Parameters[0].ParameterType.FullName == native.Parameters[0].ParameterType.FullName)), $"{native.Name} legacy overload"); }
        private static void Wrapper(TypeDefinition owner, MethodDefinition native)
        {
            if (owner.Methods.Any(m => m.Name == native.Name && m.Parameters.Count == 1)) return;
            var method = new MethodDefinition(native.Name, MethodAttributes.Public | MethodAttributes.HideBySig | (native.IsStatic ? MethodAttributes.Static : 0), native.ReturnType);
            method.Parameters.Add(new ParameterDefinition("value", ParameterAttributes.None, native.Parameters[0].ParameterType)); owner.Methods.Add(method);
            // For a static target, argument 0 is the value; for an instance target, it is this,
            // followed by the value. The pushed 0 is false for the second parameter, so
            // ToggleTeleportPlayers(true) forwards (true, false).
            var il = method.Body.GetILProcessor(); il.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0); if (!native.IsStatic) il.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_1); il.Emit(Mono.Cecil.Cil.OpCodes.Ldc_I4_0);
            // SpawnIsland also needs null for the Player and a zeroed Nullable<Vector2> local,
            // which has no value, so SpawnIsland(3) forwards (3, false, null, no value).
            if (native.Name == "SpawnIsland") { il.Emit(Mono.Cecil.Cil.OpCodes.Ldnull); var loc = new Mono.Cecil.Cil.VariableDefinition(native.Parameters[3].ParameterType); method.Body.Variables.Add(loc); method.Body.InitLocals = true; il.Emit(Mono.Cecil.Cil.OpCodes.Ldloca, loc); il.Emit(Mono.Cecil.Cil.OpCodes.Initobj, loc.VariableType); il.Emit(Mono.Cecil.Cil.OpCodes.Ldloc, loc); }
            il.Emit(Mono.Cecil.Cil.OpCodes.Call, native); il.Emit(Mono.Cecil.Cil.OpCodes.Ret);
        }
    }
}
