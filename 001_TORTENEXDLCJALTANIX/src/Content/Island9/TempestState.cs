/*
 * Reads and updates the island's shared quest progress and each player's personal progress. Get
 * uses the world's shared quests when this instance runs the server and the shared-quests snapshot
 * otherwise. Get and Personal both create and normalize their Tempest record on demand. Kill
 * records a creature death, pays valid living players and commits progression. Claim turns kills a
 * player has not yet claimed into inventory materials.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal static class TempestState
    {
        internal static TempestProgress Get()
        {
            var pack = TempestPack.Instance;
            var quests = pack != null && pack.Net && pack.Net.IsServerStarted ? TORTENEX.DLC.JALTANIX.Progression.RustwaterProgression.CurrentWorld()?.SharedQuests : TORTENEX.DLC.JALTANIX.Progression.JaltanixSharedQuests.Snapshot;
            if (quests == null) return null;
            if (quests.Tempest == null) quests.Tempest = new TempestProgress();
            quests.Tempest.Normalize();
            return quests.Tempest;
        }
        internal static TempestPersonal Personal(Player player)
        {
            var progress = TORTENEX.DLC.JALTANIX.Progression.RustwaterProgression.GetPersonal(player);
            if (progress == null) return null;
            if (progress.TempestPersonal == null) progress.TempestPersonal = new TempestPersonal();
            progress.TempestPersonal.Normalize();
            return progress.TempestPersonal;
        }
        internal static bool Access => TORTENEX.DLC.JALTANIX.Progression.RustwaterProgression.CurrentWorld()?.Island9Unlocked == true;
        /// <summary>
        /// Counts how many of the first four kill counters are above zero.
        /// </summary>
        internal static int MiniCount(TempestProgress q) => q != null ? q.Kills.Take(4).Count(n => n > 0) : 0;
        internal static bool Claim(Player p)
        {
            var quest = Get(); var personal = Personal(p); var inventory = TORTENEX.DLC.JALTANIX.Content.Island8.LuminousWorkbench.Inventory(p);
            if (quest == null || personal == null || inventory == null) return false;
            bool changed = false;
            // The five counters line up with ids 160 to 164, so index i uses the material of
            // creature 160 + i.
            for (var i = 0; i < 5; i++)
            {
                int pending = quest.Kills[i] - personal.Claimed[i];
                if (pending <= 0) continue;
                string material = TempestDefinitions.Get((byte)(160 + i)).Material;
                // Adds only enough to reach 99999; e.g. 3 pending with 99998 held adds 1. Claimed
                // still jumps to the full kill count, so the excess is dropped.
                inventory.Add(material, Math.Min(pending, Math.Max(0, 99999 - inventory.Count(material))));
                personal.Claimed[i] = quest.Kills[i];
                changed = true;
            }
            return changed;
        }
        internal static void Kill(byte id)
        {
            var quest = Get(); if (quest == null) return;
            // Encounter kill counts stop at int.MaxValue - 1, so the increment cannot overflow;
            // ordinary species set bit id - 150 in a bitmask.
            if (TempestDefinitions.Encounter(id)) quest.Kills[id - 160] = Math.Min(int.MaxValue - 1, quest.Kills[id - 160] + 1);
            else if (TempestDefinitions.Ordinary(id)) quest.Species |= 1 << id - 150;
            foreach (var p in PlayerManager.AlivePlayers.Where(TempestServices.Valid))
            {
                // Encounter kills pay through Claim, which also catches up earlier unclaimed
                // kills. Ordinary kills give one material unless the player already holds 99999.
                if (TempestDefinitions.Encounter(id)) Claim(p); else {
                    var inventory = TORTENEX.DLC.JALTANIX.Content.Island8.LuminousWorkbench.Inventory(p); string material = TempestDefinitions.Get(id).Material;
                    if (inventory.Count(material) < 99999) inventory.Add(material, 1);
                }
            }
            TORTENEX.DLC.JALTANIX.Progression.RustwaterProgression.Commit();
        }
    }
}
