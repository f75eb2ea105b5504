/*
 * Keeps content definitions under validated IDs and, separately, patches a map loader so one extra
 * art name joins an exclusion list. Register and TryGet both run ValidateId first. Install patches
 * MakeSolid once. From then on, each read of its NoCollision array passes through IncludeArt,
 * which hands back a cached copy with "jaltanix_visualonly" appended.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine.Localization.Tables;

namespace TORTENEX.DLC.JALTANIX.Content {
/// <summary>
/// The ordinal comparer makes lookups exact and culture-independent.
/// </summary>
public sealed class ContentCatalog{readonly Dictionary<string,IContentDefinition> _definitions=new Dictionary<string,IContentDefinition>(StringComparer.Ordinal);public int Count=>_definitions.Count;
 /// <summary>
 /// Dictionary.Add throws on a duplicate ID, so a second registration never replaces the first.
 /// Enum.IsDefined rejects integers cast to ContentKind that name no member.
 /// </summary>
 public void Register(IContentDefinition definition){if(definition==null)throw new ArgumentNullException("definition");ValidateId(definition.Id);if(!Enum.IsDefined(typeof(ContentKind),definition.Kind))throw new ArgumentException("Unknown content kind.");_definitions.Add(definition.Id,definition);}
 /// <summary>
 /// A malformed ID throws here instead of returning false.
 /// </summary>
 public bool TryGet(string id,out IContentDefinition definition){ValidateId(id);return _definitions.TryGetValue(id,out definition);}
 /// <summary>
 /// At least one character is required after the "jaltanix." prefix; only lowercase ASCII
 /// letters, digits, dot, underscore and dash are accepted.
 /// </summary>
 public static void ValidateId(string id){if(string.IsNullOrWhiteSpace(id)||!id.StartsWith("jaltanix.",StringComparison.Ordinal)||id.Length<=9)throw new ArgumentException("Content ID must begin with jaltanix. and contain a local name.","id");foreach(char c in id)if(!(c>='a'&&c<='z'||c>='0'&&c<='9'||c=='.'||c=='_'||c=='-'))throw new ArgumentException("Content ID must use lowercase ASCII letters, digits, dot, underscore or dash.","id");}
}
/// <summary>
/// Passing true to GetType makes a missing MapLoaderPlugin type throw rather than patch nothing.
/// </summary>
internal static class EnvironmentArtCompatibility{ static string[] original,extended;internal static void Install(Harmony patch,Assembly loader){patch.Patch(AccessTools.Method(loader.GetType("MapLoaderPlugin",true),"MakeSolid"),transpiler:new HarmonyMethod(typeof(EnvironmentArtCompatibility),"Exclusions"));}
 /// <summary>
 /// Every original instruction is kept. After each load of a static field named NoCollision, a call
 /// to IncludeArt is inserted, so the loaded array is swapped on the stack.
 /// </summary>
 static System.Collections.Generic.IEnumerable<CodeInstruction> Exclusions(System.Collections.Generic.IEnumerable<CodeInstruction> code){foreach(CodeInstruction instruction in code){yield return instruction;if(instruction.opcode==System.Reflection.Emit.OpCodes.Ldsfld&&(instruction.operand as System.Reflection.FieldInfo)?.Name=="NoCollision")yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,AccessTools.Method(typeof(EnvironmentArtCompatibility),"IncludeArt"));}}
 /// <summary>
 /// The comparison is by reference. A 3-name array yields a 4-name copy, and that copy is reused
 /// until a different array instance arrives.
 /// </summary>
 static string[] IncludeArt(string[] names){if(original!=names){original=names;var list=new System.Collections.Generic.List<string>(names);list.Add("jaltanix_visualonly");extended=list.ToArray();}return extended;}
}
}
