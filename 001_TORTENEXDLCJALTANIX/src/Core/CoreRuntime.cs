/*
 * Runs a start-and-stop lifecycle for optional modules and checks that the game's methods still
 * have the expected shapes. CoreRuntime.Start must run first: it sets the running flag and creates
 * one Harmony instance, with no patches applied. StartOptional then accepts modules one at a time
 * and rejects a repeated Id, and a module that throws during start is logged and disposed. Dispose
 * undoes this in reverse start order and then unpatches Harmony. JaltanixApiTargets.Validate
 * compares a fixed list of encoded method signatures against the assembly that contains GameInfo,
 * and it throws if any entry has no match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Core
{
    /// <summary>Owns the shared Harmony lifetime and reversible module state.</summary>
    internal sealed class CoreRuntime : IDisposable
    {
        /// <summary>
        /// The same log instance goes to every module's Start, so module output carries this log's
        /// tag.
        /// </summary>
        private readonly CoreLog _log;
        /// <summary>
        /// Stays null if Harmony construction threw, which is why Dispose checks it before
        /// unpatching.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Holds only modules whose Start returned normally, in start order. Duplicate Ids are
        /// checked against it, and Dispose walks it backwards.
        /// </summary>
        private readonly List<ICoreModule> _started = new List<ICoreModule>();
        /// <summary>
        /// Set before Harmony is created, so a Harmony failure still leaves the core running and
        /// able to accept modules.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Created once with the runtime; Dispose neither clears nor replaces it, so it outlives a
        /// stop-and-start cycle.
        /// </summary>
        internal ContentCatalog Content { get; } = new ContentCatalog();
        internal CoreRuntime(CoreLog log) { _log = log; }

        internal void Start()
        {
            // A second Start while running does nothing, which keeps the existing Harmony
            // instance.
            if (_running) { return; }
            _running = true;

            // Reserved Harmony seam for later modules; no gameplay patches are applied.
            try { _harmony = new Harmony("jaltanix.tortenex.dlc"); _log.Info("Harmony ready; gameplay patches: 0"); }
            catch (Exception ex) { _log.Warning("Optional Harmony initialization unavailable: " + ex); }
        }

        /// <summary>
        /// Returns true only for a newly started module, and false for a duplicate Id or a module
        /// that failed to start. Caller mistakes throw instead: a null module, a core that is not
        /// running, or a blank Id.
        /// </summary>
        internal bool StartOptional(ICoreModule module)
        {
            if (module == null) { throw new ArgumentNullException(nameof(module)); }
            if (!_running) { throw new InvalidOperationException("Core is not running."); }
            string id = module.Id;
            if (string.IsNullOrWhiteSpace(id)) { throw new ArgumentException("Module ID is required."); }
            // Ids are compared with ordinal ==, so "Fx" and "fx" count as different modules, and
            // the first registration of an Id wins.
            if (_started.Exists(m => m.Id == id)) { return false; }
            try
            {
                // The module is added only after Start returns. A throwing module never enters the
                // list, so Dispose will not clean it up a second time.
                module.Start(_log);
                _started.Add(module);
                return true;
            }
            catch (Exception ex)
            {
                _log.Warning("Optional module " + id + " disabled: " + ex);
                // Disposed at once after a failed Start, so a module's Dispose has to cope with a
                // start that ran only part way.
                DisposeModule(module);
                return false;
            }
        }

        /// <summary>
        /// Catches and logs cleanup errors, so one failing module cannot stop the loop in Dispose
        /// or turn a start failure into a thrown exception.
        /// </summary>
        private void DisposeModule(ICoreModule module)
        {
            try { module.Dispose(); }
            catch (Exception ex) { _log.Warning("Optional module cleanup failed: " + ex); }
        }

        public void Dispose()
        {
            // The flag is cleared first, so a repeated Dispose returns immediately and a later
            // Start can run a new cycle.
            if (!_running) { return; }
            _running = false;
            // Teardown runs in reverse: modules started as A, B, C are disposed as C, B, A.
            for (int i = _started.Count - 1; i >= 0; i--) { DisposeModule(_started[i]); }
            // An empty list lets a later cycle register the same Ids again.
            _started.Clear();
            try
            {
                if (_harmony != null)
                {
                    // UnpatchSelf removes only the patches registered under this instance's
                    // Harmony Id.
                    _harmony.UnpatchSelf();
                }
            }
            catch (Exception ex) { _log.Warning("Harmony cleanup failed: " + ex); }
            // Cleared even when unpatching threw, so the next Start creates a new instance.
            _harmony = null;
        }
    }

    internal static class JaltanixApiTargets
    {
        /// <summary>
        /// Produces the signature text used in Required. A by-ref type gets "&amp;" and an array
        /// gets "[]". A generic type becomes its definition's full name, with its arguments shaped
        /// recursively inside angle brackets. Nested-type "+" becomes "/". For example,
        /// List&lt;ItemInfoWeight&gt; gives
        /// "System.Collections.Generic.List`1&lt;ItemInfoWeight&gt;", and a by-ref Vector3 gives
        /// "UnityEngine.Vector3&amp;".
        /// </summary>
        private static string Shape(Type t)
        {
            if (t.IsByRef) { return Shape(t.GetElementType()) + "&"; }
            if (t.IsArray) { return Shape(t.GetElementType()) + "[]"; }
            // The generic definition's FullName keeps the backtick arity, such as "`1", which the
            // Nullable and List entries rely on.
            string name = t.IsGenericType
                ? t.GetGenericTypeDefinition().FullName + "<" + string.Join(",", t.GetGenericArguments().Select(Shape)) + ">"
                : t.FullName;
            return name.Replace('+', '/');
        }

        /// <summary>
        /// Collects every unmatched entry before throwing, so a single error names all missing
        /// targets rather than only the first.
        /// </summary>
        internal static void Validate()
        {
            Assembly game = typeof(GameInfo).Assembly;
            string[] missing = Required.Where(s =>
            {
                // Fields are type name, method name, return shape, "S" or "I" for static or
                // instance, and parameter shapes joined by "^". For example,
                // "Weapon|Reload|System.Void|I|System.Boolean" means an instance Reload taking one
                // bool.
                string[] p = s.Split('|');
                // Names without a namespace, such as "Weapon", resolve only to global-namespace
                // types. A type that is not found gives null and is reported as missing.
                Type type = game.GetType(p[0]);
                // Non-public flags let private property getters and generated Rpc methods match.
                // Any one overload satisfies an entry, so the static and instance PlayMusic
                // entries are checked independently.
                return type == null || !type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Any(m => m.Name == p[1]
                        && Shape(m.ReturnType) == p[2]
                        && (m.IsStatic ? "S" : "I") == p[3]
                        && string.Join("^", m.GetParameters().Select(a => Shape(a.ParameterType))) == p[4]);
            }).ToArray();
            // Missing entries are reported as their full encoded strings, which shows exactly
            // which shape failed.
            if (missing.Length != 0)
            {
                throw new InvalidOperationException("[JALTANIX 1.1.3 COMPAT] Missing target " + string.Join(", ", missing));
            }
            // The count is the number of entries, not distinct types; several entries share a type
            // such as Weapon.
            Debug.Log("[JALTANIX 1.1.3 COMPAT] Required native signatures verified: " + Required.Length);
        }

        /// <summary>
        /// Every entry needs exactly five pipe-separated fields. A parameterless method ends with
        /// an empty field, which matches string.Join over no parameters.
        /// </summary>
        private static readonly string[] Required = new[]{"Attachments|get_ModelRecoilPos|UnityEngine.Vector3|I|","Attachments|get_ModelRecoilRot|UnityEngine.Vector2|I|","Attachments|get_ScreenRecoilAmount|UnityEngine.Vector2|I|","Attachments|GetAttachmentCost|System.Int32|I|AttachmentInfo","Attachments|GetNextBulletUpgrade|BulletUpgrade|I|System.Byte","Attachments|InitAttachments|System.Void|I|Weapon","Attachments|OnBarrelChange|System.Void|I|System.Byte^System.Byte^System.Boolean","Attachments|OnMagChange|System.Void|I|System.Boolean^System.Boolean^System.Boolean","Attachments|UpgradeBullets|System.Void|I|","AttackingFish|AttackTarget|System.Void|I|","AttackingFish|DamageOnCollision|System.Void|I|Player^UnityEngine.Vector3","AttackingFish|InitializeMovement|System.Void|I|","AttackingFish|OnStartServer|System.Void|I|","AttackingFish|UpdateMovement|System.Void|I|","AudioManager|Start|System.Void|I|","Bait|AddItemOnBait|System.Void|I|Item^System.Boolean","Bait|FixedUpdate|System.Void|I|","Bait|SetBaitInfo|System.Void|I|BaitInfo","BaitInfo|get_Description|System.String|I|","BaitInfo|get_NameLocalized|UnityEngine.Localization.LocalizedString|I|","BaitSlot|SetBait|System.Void|I|BaitInfo^System.Int32","BirdManager|SimulateBird|System.Void|I|Bird","BossUI|ToggleBossUI|System.Void|I|System.Boolean","BulletPurchasable|Hover|System.Void|I|","Creature|get_MaxHp|System.Int32|I|","Creature|OnStartServer|System.Void|I|","CreatureManager|FindFishForBait|System.Void|I|Bait","CreatureManager|GetRandomItem|Fishable|I|UnityEngine.Vector3^System.Collections.Generic.List`1<ItemInfoWeight>","DazedCommands|IsServerCommand|System.Boolean|S|System.String","DazedUtils|TryMoveItemFromUnderLevel|System.Boolean|S|Item","Fish|InitializeMovement|System.Void|I|","Fish|UpdateMovement|System.Void|I|","GameInfo|Awake|System.Void|I|","GrillBox|OnUnlockedGrill|System.Void|I|","InventorySlot|ApplySkin|System.Void|I|Item","InventorySlot|SetItem|System.Void|I|Item","IslandManager|IsMainIsland|System.Boolean|S|System.Byte","Item|get_FloatInfos|FloatInfo[]|I|","Item|get_TotalWorth|System.Int32|I|","Item|GetName|System.String|I|","Item|PickUp|System.Void|I|Player^System.Boolean^System.Boolean","Item|SetKillscoreMultiplier|System.Void|I|System.Single","Item|SetSyncedHolder|System.Void|I|Player^System.Boolean","JournalSlot|SetCreature|System.Void|I|Creature","MachineSlot|SetIndex|System.Void|I|System.Byte^System.Byte","MusicManager|PlayMusic|System.Void|S|System.String^System.String^System.Single^System.Boolean","MusicManager|PlayMusic|System.Void|I|","MusicManager|StopMusic|System.Void|S|System.String^System.String","MusicManager|UpdateLoopingVolume|System.Void|I|System.Single","NPC|OnInteract|System.Void|I|Player","NPC|OnTriggerStay|System.Void|I|UnityEngine.Collider","NPC|SetNpcText|System.Void|I|System.Byte^System.Byte^System.Byte^QuestLineType","NPCInteractable|Hover|System.Void|I|","NPCManager|ObserverSpeak|System.Void|I|System.Byte^System.Byte^System.Byte^System.Byte^System.Byte","OnlineIslandManager|SpawnIsland|System.Void|I|System.Byte^System.Boolean^Player^System.Nullable`1<UnityEngine.Vector2>","Player|get_BlockInputs|System.Boolean|I|","PlayerCamera|Recoil|System.Void|I|UnityEngine.Vector2","PlayerCamera|ToggleMouse|System.Void|S|System.Boolean","PlayerHands|MoveHandToItem|System.Void|I|System.Boolean^System.Boolean^Item","PlayerHolding|ChangeSkinInput|System.Void|I|UnityEngine.InputSystem.InputAction/CallbackContext","PlayerHolding|SetHeldItem|System.Void|I|Item","PlayerInventory|AddItem|System.Void|I|System.Byte^Item","PlayerInventory|ApplySlot|System.Void|I|System.Int32","PlayerInventory|GetOpenSlot|System.Int32|I|System.Int32","PlayerInventory|LocalTrySelectSlot|System.Void|I|System.Int32","PlayerInventory|OnCurSlotChange|System.Void|I|System.Int32^System.Int32^System.Boolean","PlayerInventory|OnItemsChange|System.Void|I|FishNet.Object.Synchronizing.SyncDictionaryOperation^System.Byte^Item^System.Boolean","PlayerInventory|OnStartServer|System.Void|I|","PlayerInventory|OnStopClient|System.Void|I|","PlayerInventory|OnStopServer|System.Void|I|","PlayerInventory|ServerBoughtBait|System.Void|I|System.Byte","PlayerInventory|ServerOnBaitUsed|System.Void|I|","PlayerInventory|ServerSetSyncedCurSlot|System.Void|I|System.Int32","PlayerInventory|UpdateHeldItem|System.Void|I|System.Int32","PlayerKillScore|AddKillScore|System.Void|I|System.String^System.Int32^System.Collections.Generic.List`1<Bonus>","PlayerMovement|UpdateMoveSpeed|System.Void|I|","PlayerToolMovement|Recoil|System.Void|I|UnityEngine.Vector2","PlayerVitals|TakeDamage|System.Void|I|System.Int32^UnityEngine.Vector3^UnityEngine.Vector3^System.Boolean","ProjectileManager|Hit|System.Void|I|Projectile^ProjectileType^UnityEngine.RaycastHit","ProjectileManager|HitScan|System.Single|I|Projectile^ProjectileType","ProjectileManager|UpdateProjectileScan|System.Void|I|Projectile^ProjectileType","Radio|ApplyVolume|System.Void|I|","Radio|OnStartClient|System.Void|I|","RigidbodySync|ApplyReceivedPosRot|System.Void|I|","RigidbodySync|SendPosRotToObservers|System.Void|I|","RigidbodySync|ServerSetPosRot|System.Void|I|FishNet.Connection.NetworkConnection^UnityEngine.Vector3^UnityEngine.Quaternion^System.Boolean^System.Single[]^UnityEngine.Quaternion[]","RigidbodySync|ServerSetSyncedSimulator|System.Void|I|FishNet.Connection.NetworkConnection","RigidbodySync|StartSimulateLocal|System.Void|I|UnityEngine.Vector3^UnityEngine.Quaternion","RigidbodySync|TickUpdate|System.Void|I|","RigidbodySync|ToggleSimulation|System.Void|I|System.Boolean","SaveManager|CanSaveWorldItem|System.Boolean|S|Item","SaveManager|GetSkin|System.Byte|S|System.Byte^System.Byte^System.Boolean","SaveManager|UnlockSkin|System.Void|S|System.Byte^System.Byte","SaveSystem|LoadAllServers|System.Collections.Generic.List`1<System.String>|S|","SaveSystem|SaveServer|System.Void|S|System.String^System.String","Server|RpcLogic___BuyBait___4169050770|System.Void|I|Player^System.Byte^System.Int32","Server|RpcLogic___BuyBulletUpgrade___1996094309|System.Void|I|Weapon","Server|RpcLogic___BuyItem___4197152275|System.Void|I|System.Byte^Player^Item^UnityEngine.Vector3^UnityEngine.Quaternion^System.Boolean","Server|RpcLogic___FinishEatingCreature___1039939981|System.Void|I|Creature^Player","Server|RpcLogic___HitCreature___215526726|System.Void|I|Creature^Player^System.Int32^UnityEngine.Vector3^UnityEngine.Vector3","Server|RpcLogic___HitPlayer___2449261505|System.Void|I|Player^System.Int32^UnityEngine.Vector3^UnityEngine.Vector3^System.Byte^Player","Server|RpcLogic___PutItemInInventory___3873472972|System.Void|I|Player^Item^System.Byte","Server|RpcLogic___RemoveItemFromInventory___241039439|System.Void|I|Player^Item","Server|RpcLogic___SelectInvSlot___3709775007|System.Void|I|Player^System.Int32","Server|RpcLogic___SetItemHolder___3876263354|System.Void|I|Item^Player^Item","Server|RpcLogic___TakeItemFromNpc___1382779195|System.Void|I|Player^System.Byte","Server|RpcReader___BuyItem___4197152275|System.Void|I|FishNet.Serializing.PooledReader^FishNet.Transporting.Channel^FishNet.Connection.NetworkConnection","Server|RpcReader___TakeItemFromNpc___1382779195|System.Void|I|FishNet.Serializing.PooledReader^FishNet.Transporting.Channel^FishNet.Connection.NetworkConnection","Server|TargetReconcileRejectedItemPickup|System.Void|I|FishNet.Connection.NetworkConnection^Item^Item","SlotMachine|Awake|System.Void|I|","SlotMachine|get_AvailableItems|Item[]|S|","SlotMachine|Start|System.Void|I|","SlotMachineManager|RollRandom|System.Void|S|Player","SpawnManager|SetSpawnPoints|System.Void|I|","SpawnManager|GetPlayerSpawnPos|UnityEngine.Vector3|S|UnityEngine.Vector3","PlayerDying|ResurrectEffect|System.Void|I|System.Boolean","RadarUI|UpdateDot|System.Void|I|MapDot^UnityEngine.Vector3","SpawnManager|TryGetInitialPlayerSpawn|System.Boolean|S|UnityEngine.Vector3&^System.Single&","Tool|PlayInspectAnim|System.Void|I|System.Boolean","Tool|TryActivateAnimatedHands|System.Boolean|I|Player","Weapon|AddModelRecoil|System.Void|I|System.Single","Weapon|Awake|System.Void|I|","Weapon|OnDrop|System.Void|I|","Weapon|OnPickUp|System.Void|I|","Weapon|PrimaryInput|System.Void|I|UnityEngine.InputSystem.InputAction/CallbackContext","Weapon|Reload|System.Void|I|System.Boolean","Weapon|ReloadInput|System.Void|I|UnityEngine.InputSystem.InputAction/CallbackContext","Weapon|SecondaryInput|System.Void|I|UnityEngine.InputSystem.InputAction/CallbackContext","Weapon|Shoot|System.Void|I|","Weapon|ShootEffects|System.Void|I|System.Boolean","WeaponUI|UpdateInspectedItemText|System.Void|I|"};
    }
}
