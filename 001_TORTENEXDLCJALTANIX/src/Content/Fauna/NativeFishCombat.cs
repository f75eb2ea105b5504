/*
 * Runs a set of ordinary fish IDs on the game's AttackingFish code. Configure gives the creature
 * its hit damage and this component. Install adds Harmony prefixes so that native attack,
 * collision damage and movement run for these fish only while they are free and
 * server-initialized, and movement also needs FrostboundSimulation.Ensure to succeed. The
 * component calls Ensure each physics step and publishes state at most every 0.05 seconds.
 */
using System;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Fauna;

/// <summary>
/// Keeps a compact ordinary fish on the game's aggressive-fish attack and movement routines.
/// </summary>
[DefaultExecutionOrder(-100)]
internal sealed class NativeFishCombat : MonoBehaviour
{
    Creature fish;
    float sendAt;
    /// <summary>
    /// IDs 204 to 208 always qualify; other IDs qualify only when
    /// Island8.LuminousDefinitions.Ordinary accepts them.
    /// </summary>
    internal static bool Contains(byte id) { return (id >= 204 && id <= 208) || Island8.LuminousDefinitions.Ordinary(id); }
    /// <summary>
    /// Free means alive and not held, stored, hooked, carried by a bird or being torn down.
    /// Contains is checked again here, so other creatures never count as free.
    /// </summary>
    internal static bool Free(Creature c) { return c && Contains(c.ID) && c._hp.Value > 0 && !c.IsDestroying && !c.IsDeinitializing && !c.SyncedHolder && !c.IsInInventory && !c.AttachedRod && !c.BirdHolder; }
    /// <summary>
    /// Maps an ID to a prefab path: 207 and 122 use Eel, the listed Piranha IDs use Piranha, and
    /// every other accepted ID uses Gar.
    /// </summary>
    internal static string Donor(byte id) { if (!Contains(id)) throw new ArgumentOutOfRangeException("id"); return "Items/Creatures/" + (id == 207 || id == 122 ? "Eel" : id == 204 || id == 205 || id == 120 || id == 121 || id == 123 || id == 144 || id == 145 ? "Piranha" : "Gar"); }
    internal static void Configure(Creature c)
    {
        var native = c as AttackingFish;
        if (!native) throw new InvalidOperationException("JALTANIX ordinary fish requires a native aggressive donor: " + c.ID);
        // IDs from 204 up index the damage table, so 206 gets 13; lower IDs take Damage from their
        // luminous definition.
        FaunaPack.Write(native, "_onHitDamage", c.ID >= 204 ? new[] { 5, 7, 13, 10, 17 }[c.ID - 204] : Island8.LuminousDefinitions.Get(c.ID).Damage);
        c.gameObject.AddComponent<NativeFishCombat>();
    }
    internal static void Install(Harmony patch)
    {
        patch.Patch(AccessTools.Method(typeof(AttackingFish), "AttackTarget"), prefix: new HarmonyMethod(typeof(NativeFishCombat), nameof(Attack)));
        patch.Patch(AccessTools.Method(typeof(AttackingFish), "DamageOnCollision"), prefix: new HarmonyMethod(typeof(NativeFishCombat), nameof(Attack)));
        patch.Patch(AccessTools.Method(typeof(Fish), "UpdateMovement"), prefix: new HarmonyMethod(typeof(NativeFishCombat), nameof(Movement)));
        patch.Patch(AccessTools.Method(typeof(AttackingFish), "UpdateMovement"), prefix: new HarmonyMethod(typeof(NativeFishCombat), nameof(Movement)));
    }
    /// <summary>
    /// A prefix that returns false skips the native method, so fish outside the set always run it
    /// unchanged.
    /// </summary>
    static bool Attack(AttackingFish __instance) { return !Contains(__instance.ID) || (Free(__instance) && __instance.IsServerInitialized); }
    static bool Movement(Fish __instance) { return !Free(__instance) || (__instance.IsServerInitialized && FrostboundSimulation.Ensure(__instance)); }
    void Start() { fish = GetComponent<Creature>(); }
    void FixedUpdate() { if (Free(fish) && fish.IsServerInitialized) FrostboundSimulation.Ensure(fish); }
    /// <summary>
    /// sendAt starts at 0, so the first publish happens at once, and later ones wait 0.05 seconds.
    /// </summary>
    void LateUpdate() { if (!Free(fish) || !fish.IsServerInitialized || Time.time < sendAt) return; sendAt = Time.time + 0.05f; FrostboundSimulation.Publish(fish); }
}
