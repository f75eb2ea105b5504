/*
 * Runs island 8's quest chain on the started game. LoadIsland8 registers and additively loads a
 * small island 8 scene, and the mod's scan binds its content to it. The test then walks the player
 * through Rook's beacon recipe, the summon at the socket, the kraken kill, and the turn-in that
 * unlocks island 9 and pays vouchers. It ends by checking that a caught fish's tail moves. The
 * progression values, island cap, vouchers, held item, position and current island it changes are
 * saved first and written back in finally.
 */
using System.Linq;
using FishNet.Object.Synchronizing;
using HarmonyLib;
using JALTANIX.Host;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("started game")]
public class LuminousKrakenTests
{
    private readonly StartedGame game;
    public LuminousKrakenTests(StartedGame game) { this.game = game; }

    // Island 8's level is not in the stand-in: a scene at the island's place at sea holding its ground and the F8_
    // markers the code names (a metre above the ground, where the shop counters stand), bound by the pack's own scan.
    internal static Scene LoadIsland8()
    {
        // The holder is placed at island 8's registered position from the game's island list.
        var at = IslandManager.GetIslandInfo(IslandTravelTests.Index("JALTANIX_Island_08")).IslandPosition;
        SceneManager.RegisterScene("JALTANIX_Island_08", () =>
        {
            var island = new GameObject("IslandHolder").transform; island.position = at;
            // Markers sit at local height 2. The ground box is 2 high and centred on the holder,
            // so its top is at 1 and each marker stands a metre above it.
            void Add(string name, float x, float z) { var t = new GameObject(name).transform; t.SetParent(island, false); t.localPosition = new Vector3(x, 2f, z); }
            var ground = new GameObject("Ground"); ground.layer = LayerMask.NameToLayer("Level");
            ground.transform.SetParent(island, false);
            // A 600 by 600 box reaches 300 units from the centre each way, which covers every
            // marker (x from -200 to 140, z from -200 to 200).
            ground.AddComponent<BoxCollider>().size = new Vector3(600f, 2f, 600f);
            foreach (var (name, x, z) in new[] { ("Mara", 0, 40), ("Lyra", 10, 40), ("Rook", 20, 40), ("Seller", 30, 40), ("Workbench", -20, 40), ("BeaconSocket", 60, 60),
                ("AbyssPlatform", 60, 90), ("Kraken", 60, 120), ("WeaponShop", -120, -120), ("BaitShop", -120, -60), ("UpgradeShop", -120, 0), ("AmmoShop", -40, -120),
                ("ArmorShop", -40, -90), ("BackpackShop", -40, -60), ("BloomSample", 100, 0), ("SonarConsole", 110, 0), ("LanternTrace", 120, 0), ("MantaTrace", 130, 0),
                ("BoneTrace", 140, 0), ("TidalZone", -200, 150), ("ToxicCoral", -150, 150), ("TideVisual", -200, 160), ("ToxicVisual", -150, 160), ("Grill", 0, 100),
                ("Roulette", 20, 100), ("SlotMachine", 30, 100) })
                Add("F8_" + name, x, z);
            // Places 24 salvage markers at z = 200, 6 units apart, so x runs from -100 to -100 +
            // 23 * 6 = 38.
            for (int i = 0; i < 24; i++) Add("F8_Salvage" + i, -100f + i * 6f, 200f);
            // Places 12 fauna markers at z = -200, 25 units apart, so x runs from -150 to 125.
            for (int i = 0; i < 12; i++) Add("F8_Fauna" + i, -150f + i * 25f, -200f);
        });
        SceneManager.LoadScene("JALTANIX_Island_08", LoadSceneMode.Additive);
        // The scene is looked up by name, and callers treat its first root object as the island
        // holder.
        return SceneManager.GetSceneByName("JALTANIX_Island_08");
    }

    [Fact]
    public void TheKrakenSummonedAtTheBeaconSocketAndKilledIsTurnedInToRookForIsland9AndTheReward()
    {
        var player = game.Player; var home = player.transform.position; var held = player.Holding.HeldItem; var current = Island.CurIsland;
        var world = RustwaterProgression.CurrentWorld(); var shared = RustwaterProgression.Get(player); var personal = RustwaterProgression.GetPersonal(player);
        // Reaches the private SyncVar for the highest unlocked island through reflection, so its
        // value can be saved here and reset in finally.
        var cap = (SyncVar<byte>)AccessTools.Field(typeof(OnlineIslandManager), "_maxIslandUnlocked").GetValue(OnlineIslandManager.Instance);
        // One tuple holds the values this run can change, and finally assigns them all back in a
        // single deconstruction.
        var saved = (shared.Luminous, shared.Frostbound.HeartTurnedIn, world.Island7Unlocked, world.Island8Unlocked, world.Island9Unlocked, cap.Value, personal.Workbench);
        int vouchers = MoneyManager.GetMoney(Currency.Vouchers), escaped = game.Escaped.Count;
        // Earlier play: the island 7 heart turned in opens island 8, and quests 0-8 there are done.
        shared.Frostbound.HeartTurnedIn = true;
        // q keeps a reference to the new record, so the later asserts read the flags the quest
        // code sets on it.
        var q = shared.Luminous = new LuminousProgress { Completed = 0x1FF };
        var scene = LoadIsland8(); var island = scene.GetRootGameObjects()[0].transform;
        try
        {
            // The pack looks for the island every second.
            for (int i = 0; i < 300 && !island.GetComponent<LuminousContainers>(); i++) Session.Frames(1);
            // The scan had up to 300 frames to attach LuminousContainers. An active shops holder
            // shows that the binding went through.
            Assert.True(island.Find("Luminous Abyss shops").gameObject.activeSelf);
            var rook = NPCManager.GetNpc(209);
            // Talk moves the player onto NPC 209 (Rook), interacts, and waits 45 frames so that
            // consecutive talks are not rate-limited.
            void Talk() { player.transform.position = rook.transform.position; rook.OnInteract(player); Session.Frames(45); }
            Talk();
            // With the nine earlier quests done, Rook's first talk grants the beacon recipe.
            Assert.True(q.BeaconRecipe);
            // The beacon (item 143) is spawned from a saved record at the player's feet, then
            // given a synced holder and put in hand before the socket is used.
            var beacon = SaveManager.SavedItemToItem(new SavedItem { ItemID = 143, Position = player.transform.position });
            beacon.SetSyncedHolder(player, true); player.Holding.SetHeldItem(beacon);
            var socket = island.Find("JALTANIX Island8 BeaconSocket");
            player.transform.position = socket.position + Vector3.down;
            socket.GetComponent<Purchasable>().Interact(player); Session.Frames(2);
            // Using the socket consumes the held beacon, and IsDestroying shows it is being
            // removed.
            Assert.True(beacon.IsDestroying);
            // Exactly one server-initialized item 131 must exist, and its Creature is the summoned
            // kraken. Distinct drops repeated registry values, so Single counts each item once.
            var kraken = ItemManager.Items.Values.Distinct().Single(i => i && i.ID == 131 && i.IsServerInitialized).Creature;
            // A blow past its whole health, whatever its guard takes off; the walk back to Rook takes half a second.
            Server.Instance.HitCreature(kraken, player, kraken.MaxHp * 2, kraken.transform.position, Vector3.forward); Session.Frames(30);
            // The kill is counted once on the quest record.
            Assert.Equal(1, q.KrakenKills);
            Talk();
            // The second talk turns the kill in. That sets the quest flag and also unlocks island
            // 9 on the world record.
            Assert.True(q.KrakenTurnedIn && world.Island9Unlocked);
            // The reward is exactly 7,500,000 vouchers on top of the balance read before the run.
            Assert.Equal(vouchers + 7_500_000, MoneyManager.GetMoney(Currency.Vouchers));
            Assert.StartsWith("It's quiet. For the first time in forty years.", PlayerUI.NpcText);
            // A Moon Triggerfish brought up swims with a beating tail.
            var fish = SaveManager.SavedItemToItem(new SavedItem { ItemID = 144, Position = island.position + Vector3.down * 3f });
            // The search includes inactive children, and exactly one transform may be named Tail.
            var tail = fish.transform.Find("LuminousVisual").GetComponentsInChildren<Transform>(true).Single(t => t.name == "Tail");
            // One frame lets the fish start before the first sample. Five frames later the tail's
            // rotation must differ.
            Session.Frames(1); var beat = tail.localRotation; Session.Frames(5);
            Assert.NotEqual(beat, tail.localRotation);
            // The escaped count must not grow during the run.
            Assert.Equal(escaped, game.Escaped.Count);
        }
        finally
        {
            // Destroys the server-initialized kraken, beacon, fish and kraken fragment items.
            // ToArray copies them first, so the registry is not changed while it is being
            // enumerated.
            foreach (var item in ItemManager.Items.Values.Distinct().Where(i => i && i.IsServerInitialized && (i.ID == 131 || i.ID == 143 || i.ID == 144 || LuminousKrakenLoot.Fragment(i.ID))).ToArray()) item.DestroyItem(0, 255);
            (shared.Luminous, shared.Frostbound.HeartTurnedIn, world.Island7Unlocked, world.Island8Unlocked, world.Island9Unlocked, cap.Value, personal.Workbench) = saved;
            MoneyManager.SetMoney(vouchers, Currency.Vouchers); player.Holding.SetHeldItem(held); player.transform.position = home;
            // The current island is set back after the unload frames, so the first island is
            // current for later tests.
            SceneManager.UnloadSceneAsync(scene); Session.Frames(2); Island.CurIsland = current;
        }
    }
}
