// Stand-in for the game's first scene (Assembly-CSharp): its managers, the GameInfo tables, the Resources prefabs and the local player.
using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;

public static partial class StandInScene
{
    static partial void LoadServices();
    private static Mesh _cube;
    private static Material _material;
    public static NetworkManager NetworkManager { get; private set; }
    public static Player PlayerPrefab { get; private set; }

    public static void Load()
    {
        var probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _cube = probe.GetComponent<MeshFilter>().sharedMesh; _material = probe.GetComponent<MeshRenderer>().sharedMaterial;
        _material.mainTexture = new Texture2D(4, 4) { name = "Blank" };
        UnityEngine.Object.DestroyImmediate(probe);

        NetworkManager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        NetworkManager.ServerManager.OnServerConnectionState += args => { if (args.ConnectionState == LocalConnectionState.Started) SpawnSceneObjects(); };

        var attachments = BuildAttachments();
        var items = BuildItems(attachments);
        var baits = BuildBaits(items);
        PlayerPrefab = BuildPlayer();
        var defaults = NetworkManager.GetPrefabObjects<SinglePrefabObjects>(0, true);
        foreach (var item in items.Values) defaults.AddObject(item.GetComponent<NetworkObject>(), true);
        defaults.AddObject(PlayerPrefab.GetComponent<NetworkObject>(), true);

        var input = new GameObject("PlayerInput").AddComponent<PlayerInput>();
        input.actions = BuildInput();
        var info = new GameObject("GameInfo");
        info.SetActive(false);
        var gameInfo = info.AddComponent<GameInfo>();
        gameInfo.Spawnables.AddRange(items.Values);
        gameInfo.Baits.AddRange(baits);
        gameInfo.Attachments.AddRange(attachments.Values);
        gameInfo.Player = PlayerPrefab;
        gameInfo.PlayerInput = input;
        info.SetActive(true);

        Manager<ItemManager>("ItemManager");
        Manager<CreatureManager>("CreatureManager");
        Manager<ProjectileManager>("ProjectileManager");
        Manager<BirdManager>("BirdManager");
        Manager<BoatManager>("BoatManager");
        new GameObject("PlayerManager").AddComponent<PlayerManager>();
        var ui = new GameObject("PlayerUI");
        ui.AddComponent<Canvas>();
        ui.AddComponent<CanvasGroup>();
        var playerUI = ui.AddComponent<PlayerUI>();
        playerUI._mainCanvas = ui.GetComponent<CanvasGroup>();
        BuildBoat();
        LoadServices();
    }

    public static Player SpawnLocalPlayer()
    {
        SpawnManager.TryGetInitialPlayerSpawn(out var position, out var rotation);
        var player = UnityEngine.Object.Instantiate(PlayerPrefab, position, Quaternion.Euler(0f, rotation, 0f));
        player.name = "Player";
        NetworkManager.ServerManager.Spawn(player.GetComponent<NetworkObject>(), NetworkManager.ClientManager.Connection);
        return player;
    }

    public static void SpawnSceneObjects()
    {
        foreach (var nob in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
            if (!nob.IsSpawned && !nob.transform.parent?.GetComponentInParent<NetworkObject>()) NetworkManager.ServerManager.Spawn(nob);
    }

    private static T Manager<T>(string name) where T : NetworkBehaviour
    {
        var go = new GameObject(name);
        go.AddComponent<NetworkObject>();
        return go.AddComponent<T>();
    }

    private static GameObject Node(Transform parent, string path, params Type[] components)
    {
        var t = parent;
        foreach (var part in path.Split('/'))
        {
            var next = t.Find(part);
            if (!next) { next = new GameObject(part).transform; next.SetParent(t, false); }
            t = next;
        }
        foreach (var c in components) if (!t.GetComponent(c)) t.gameObject.AddComponent(c);
        return t.gameObject;
    }

    private static Renderer Model(Transform parent, string path, bool skinned = false, string mesh = null)
    {
        var go = Node(parent, path);
        var shape = _cube;
        if (mesh != null) { shape = UnityEngine.Object.Instantiate(_cube); shape.name = mesh; }
        if (skinned) { var s = go.AddComponent<SkinnedMeshRenderer>(); s.sharedMesh = shape; s.sharedMaterial = _material; return s; }
        go.AddComponent<MeshFilter>().sharedMesh = shape;
        var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = _material;
        return r;
    }

    private static GameObject Root(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static void Register(string path, GameObject root)
    {
        Resources.Register(path, root);
        root.SetActive(true);
    }

    private static T NewItem<T>(string path, byte id, int cost, int worth, float weight) where T : Item
    {
        var go = Root(path.Substring(path.LastIndexOf('/') + 1));
        go.layer = 12; go.tag = "Item";
        go.AddComponent<NetworkObject>();
        var rig = go.AddComponent<Rigidbody>(); rig.mass = Mathf.Max(0.1f, weight);
        go.AddComponent<RigidbodySync>()._rig = rig;
        var item = go.AddComponent<T>();
        var pickUp = go.AddComponent<BoxCollider>(); pickUp.isTrigger = true; pickUp.size = Vector3.one * 1.2f;
        var body = Node(go.transform, "Collider").AddComponent<BoxCollider>();
        var model = Model(go.transform, "Model");
        item.SetID(id); item._name = go.name; item._cost = cost; item._worth = worth; item._weight = weight; item._mesh = _cube;
        item._pickUpCollider = pickUp; item._worldColliders = new Collider[] { body };
        item._renderers.Add(model);
        Register(path, go);
        return item;
    }

    private static Dictionary<string, AttachmentInfo> BuildAttachments()
    {
        var all = new Dictionary<string, AttachmentInfo>();
        foreach (var (name, cost) in new[] { ("Suppressor", 2500), ("Compensator", 2000), ("Red Dot Sight", 1500), ("Laser Sight", 1200), ("Extended Mag", 1800) })
        {
            var info = ScriptableObject.CreateInstance<AttachmentInfo>();
            info.name = name; info._name = name; info._cost = cost;
            Resources.Register("Attachments/" + name, info);
            all[name] = info;
        }
        return all;
    }

    private static Dictionary<byte, Item> BuildItems(Dictionary<string, AttachmentInfo> attachments)
    {
        var items = new Dictionary<byte, Item>();
        void Add(Item item) => items[item.ID] = item;
        Add(NewItem<FishingRod>("Items/Purchasable/Fishing Rod", 10, 500, 250, 1f));
        Add(NewItem<FishingRod>("Items/Purchasable/Pro Fishing Rod", 11, 7500, 3500, 1.2f));
        Add(NewItem<Item>("Items/Purchasable/Beer", 30, 60, 20, 0.5f));
        Add(BuildRadio());
        Add(NewItem<Explosive>("Items/Purchasable/Grenade", 57, 2500, 1000, 0.6f));
        Add(NewItem<Explosive>("Items/Purchasable/Dynamite", 60, 3500, 1500, 0.8f));
        Add(NewItem<Melee>("Items/Purchasable/Knife", 63, 1200, 600, 0.4f));
        Add(Gun("Items/Purchasable/Assault Rifle", 54, 25000, "AssaultRifleAnimated", "AssaultRifle", "Rig/Gun/Attachments", true, 1, 30, 28, attachments, true));
        Add(Gun("Items/Purchasable/Pistol", 66, 4000, "Usp", "Pistol", "Rig/Gun/Attachments", false, 1, 12, 35, attachments, false));
        Add(Gun("Items/Purchasable/Shotgun", 68, 12000, "ShotgunAnimated", "Shotgun", "Rig/Gun/Barrels", false, 25, 6, 9, attachments, false));
        Add(Gun("Items/Purchasable/SMG", 69, 18000, "SmgAnimated", "Smg", "Rig/Gun/Attachments", true, 1, 25, 20, attachments, false));
        Add(Gun("Items/Purchasable/Sniper Rifle", 70, 40000, "SniperAnimated", "Sniper", "Rig/Gun/Attachments", false, 1, 5, 120, attachments, true));
        Add(NewItem<Item>("Items/Trophies/Pufferfish Fin", 90, 0, 1500, 0.3f));
        Add(Creature<Fish>("Items/Creatures/Mackerel", 100, 150, 40, 1f));
        Add(Creature<Fish>("Items/Creatures/Needlefish", 101, 220, 50, 0.8f));
        Add(Creature<Fish>("Items/Creatures/Red Snapper", 102, 300, 60, 1.5f));
        Add(Creature<Fish>("Items/Creatures/Bass", 103, 350, 70, 2f));
        Add(Creature<Fish>("Items/Creatures/Parrotfish", 104, 450, 80, 2.5f));
        Add(Creature<Fish>("Items/Creatures/Anglerfish", 105, 800, 120, 4f));
        Add(Creature<AttackingFish>("Items/Creatures/Eel", 106, 900, 150, 3f));
        Add(Creature<AttackingFish>("Items/Creatures/Gar", 107, 1000, 180, 5f));
        Add(Creature<AttackingFish>("Items/Creatures/Piranha", 108, 700, 90, 1f));
        Add(Creature<Bird>("Items/Creatures/Seagull", 109, 200, 60, 1f));
        var shark = Creature<AttackingFish>("Items/Creatures/Bosses/Goblin Shark", 110, 25000, 5000, 60f);
        shark._bossType = BossType.Boss; shark._onHitDamage = 25;
        Add(shark);
        var hook = NewItem<Bait>("Items/Bait", 20, 0, 0, 0.1f);
        hook._meshFilter = hook.transform.Find("Model").GetComponent<MeshFilter>();
        return items;
    }

    private static Radio BuildRadio()
    {
        var radio = NewItem<Radio>("Items/Purchasable/Radio", 67, 1500, 700, 1.5f);
        AudioSource Speaker(string name)
        {
            var source = Node(radio.transform, "Speakers/" + name).AddComponent<AudioSource>();
            source.clip = Clip("Radio " + name); source.loop = true; source.spatialBlend = 1f; source.maxDistance = 30f;
            return source;
        }
        var channels = Array.ConvertAll(new[] { 92f, 100f, 108f }, f => new RadioChannel { Frequency = f, _channelSource = Speaker(f.ToString("0.0")) });
        Set(Set(radio, "_channels", channels), "_noiseSource", Speaker("Noise"));
        return radio;
    }

    private static T Creature<T>(string path, byte id, int worth, int hp, float weight) where T : Creature
    {
        var creature = NewItem<T>(path, id, 0, worth, weight);
        creature._maxHp = hp; creature._bossType = BossType.None; creature.Rig.useGravity = false;
        if (creature is AttackingFish attacking) attacking._onHitDamage = 10;
        return creature;
    }

    private static Weapon Gun(string path, byte id, int cost, string sway, string body, string mounts, bool auto, int pellets, int magazine, int damage, Dictionary<string, AttachmentInfo> attachments, bool optics)
    {
        var weapon = NewItem<Weapon>(path, id, cost, cost / 2, 3f);
        var root = weapon.transform;
        weapon._renderers.Add(Model(root, sway + "/" + body, true));
        weapon.SwayTransform = Node(root, sway).transform;
        weapon.HandModelRight = Node(root, sway + "/Rig/Gun/RightHand").transform;
        weapon.HandModelLeft = Node(root, sway + "/Rig/Gun/LeftHand").transform;
        weapon.HandsMesh = (SkinnedMeshRenderer)Model(root, sway + "/Hands", true);
        weapon._anim = Node(root, sway).AddComponent<Animation>();
        foreach (var (clip, seconds) in new[] { ("Reload", 2f), ("Inspect", 3f) }) { var c = new AnimationClip { name = clip }; c.SetCurve("", typeof(Transform), "localPosition.z", AnimationCurve.Linear(0f, 0f, seconds, 0f)); weapon._anim.AddClip(c, clip); }
        var fingers = new Quaternion[15];
        for (int i = 0; i < fingers.Length; i++) fingers[i] = Quaternion.Euler(10f * (i % 3), 0f, 0f);
        weapon._handTransformsRight = new HandTransforms(true, new Vector3(0.1f, -0.1f, 0f), Quaternion.identity, fingers, weapon.HandModelRight);
        weapon._handTransformsLeft = new HandTransforms(true, new Vector3(-0.1f, -0.1f, 0.3f), Quaternion.identity, (Quaternion[])fingers.Clone(), weapon.HandModelLeft);
        weapon._fullAuto = auto; weapon._projectileCountPerShot = pellets; weapon._timeBetweenShots = auto ? 0.1f : 0.4f; weapon._spread = pellets > 1 ? 6f : 0.5f;
        weapon._casingParticle = Node(root, sway + "/Rig/Gun/Casing").AddComponent<ParticleSystem>();
        weapon._casingParticle.GetComponent<ParticleSystemRenderer>().sharedMaterial = _material;
        weapon._weaponInfo = new WeaponInfo { Weapon = weapon, ProjectileType = ScriptableObject.CreateInstance<ProjectileType>(), ProjectileDamage = damage, ProjectileForce = 300f };
        var a = Node(root, sway + "/" + mounts).AddComponent<Attachments>();
        weapon._attachments = a;
        a._defaultAmmoPerMag = magazine; a._extendedAmmoPerMag = magazine * 2; a._extendedMagInfo = attachments["Extended Mag"];
        a._bulletUpgrades = new[] { new BulletUpgrade { _damage = damage }, new BulletUpgrade { _damage = damage * 5 / 4, _cost = cost / 4 }, new BulletUpgrade { _damage = damage * 3 / 2, _cost = cost / 2 } };
        foreach (var (name, info) in new[] { ("DefaultBarrel", (AttachmentInfo)null), ("Compensator", attachments["Compensator"]), ("Suppressor", attachments["Suppressor"]) })
        {
            var barrel = Node(a.transform, "BarrelAttachments/" + name).AddComponent<BarrelAttachment>();
            barrel._info = info; barrel._outsideFireSound = barrel._insideFireSound = sway + (name == "Suppressor" ? "_FireSuppressed" : "_Fire");
            barrel.FirePoint = Node(barrel.transform, "FirePoint").transform;
            barrel.FireParticle = Node(barrel.transform, "FirePoint/Flash").AddComponent<ParticleSystem>();
            if (info) { Model(barrel.transform, "Model"); barrel.gameObject.SetActive(false); }
            a._barrelAttachments.Add(barrel);
        }
        var iron = Node(a.transform, "Sights/Iron Sights").AddComponent<Sight>();
        iron._adsPos = new Vector3(0f, -0.06f, 0.25f); iron._sniperUiPos = Node(iron.transform, "SniperUiPos").transform;
        a._sights.Add(iron);
        var sight = Node(a.transform, "Sights/Red Dot Sight").AddComponent<RedDotSight>();
        sight._info = attachments["Red Dot Sight"]; sight._adsPos = new Vector3(0f, -0.08f, 0.2f);
        sight._sniperUiPos = Node(sight.transform, "SniperUiPos").transform;
        sight._redDotCanvas = Node(sight.transform, "Canvas/RedDot", typeof(RectTransform)).GetComponent<RectTransform>();
        sight._redDot = sight._redDotCanvas.gameObject.AddComponent<UnityEngine.UI.Image>();
        Model(sight.transform, "Model", false, "AssaultRifleRedRot");
        sight.gameObject.SetActive(false);
        a._sights.Add(sight);
        if (optics)
        {
            a._laserSight = Node(a.transform, "LaserSight").AddComponent<LaserSight>();
            a._laserSight._info = attachments["Laser Sight"];
            Model(a._laserSight.transform, "Model");
            a._laserSight.gameObject.SetActive(false);
        }
        a._extendedMag = Node(a.transform, "ExtendedMag").AddComponent<Attachment>();
        a._extendedMag._info = a._extendedMagInfo;
        Model(a._extendedMag.transform, "Model");
        a._extendedMag.gameObject.SetActive(false);
        return weapon;
    }

    private static List<BaitInfo> BuildBaits(Dictionary<byte, Item> items)
    {
        var fishables = new Dictionary<byte, Fishable>();
        foreach (var item in items.Values)
            if (item is Creature c && !(c is Bird))
            {
                var f = ScriptableObject.CreateInstance<Fishable>();
                f.name = item.name; f._itemToSpawn = item; fishables[item.ID] = f;
            }
        BaitInfo Bait(string name, int cost, float lost, params (byte id, float weight)[] catches)
        {
            var bait = ScriptableObject.CreateInstance<BaitInfo>();
            bait.name = name; bait._name = name; bait._description = name + " bait"; bait._cost = cost; bait._lostOnBaitChance = lost;
            bait._mesh = bait._meshForNpc = _cube;
            foreach (var (id, weight) in catches) bait._itemWeights.Add(new ItemInfoWeight { fishable = fishables[id], _weight = weight });
            return bait;
        }
        return new List<BaitInfo>
        {
            Bait("Worm", 10, 100f, (100, 4f), (101, 3f), (102, 2f), (103, 1f)),
            Bait("Shrimp", 60, 100f, (104, 3f), (105, 1f), (106, 2f), (107, 2f), (108, 2f)),
            Bait("Squid", 400, 100f, (105, 2f), (107, 2f), (110, 1f)),
        };
    }

    private static Player BuildPlayer()
    {
        var go = Root("Player");
        go.layer = 8; go.tag = "Player";
        go.AddComponent<NetworkObject>();
        var rig = go.AddComponent<Rigidbody>();
        var col = go.AddComponent<CapsuleCollider>(); col.height = 2f; col.radius = 0.4f; col.direction = 1;
        var player = go.AddComponent<Player>();
        go.AddComponent<PlayerInventory>()._player = player;
        go.AddComponent<PlayerVitals>()._player = player;
        var movement = go.AddComponent<PlayerMovement>(); movement._rig = rig; movement._col = col;
        go.AddComponent<PlayerHolding>();
        go.AddComponent<PlayerKillScore>();
        go.AddComponent<PlayerDying>()._player = player;
        var camera = Node(go.transform, "Head/Camera", typeof(Camera), typeof(PlayerCamera));
        camera.transform.localPosition = new Vector3(0f, 0.7f, 0f);
        var tool = Node(camera.transform, "ToolMovement", typeof(PlayerToolMovement)).GetComponent<PlayerToolMovement>();
        tool.RecoilRig = Node(tool.transform, "RecoilRig").transform;
        var hands = Node(tool.transform, "RecoilRig/Hands", typeof(PlayerHands)).GetComponent<PlayerHands>();
        hands._player = player;
        hands.HandBoneRight = Node(hands.transform, "Armature/HandR").transform;
        hands.HandBoneLeft = Node(hands.transform, "Armature/HandL").transform;
        // Five three-joint finger chains with an end bone under each wrist, as the hand rig names them.
        foreach (var (side, wrist) in new[] { ("l", hands.HandBoneLeft), ("r", hands.HandBoneRight) })
            for (int f = 0; f < 5; f++)
            {
                var joint = wrist;
                foreach (var part in new[] { "low", "mid", "tip", "end" })
                    (joint = Node(joint, side + "_" + new[] { "thumb", "index", "middle", "ring", "pinky" }[f] + "_" + part).transform).localPosition = part == "low" ? new Vector3(0.02f * f - 0.04f, 0f, 0.06f) : new Vector3(0f, 0f, 0.025f);
            }
        hands.HandsMesh = (SkinnedMeshRenderer)Model(hands.transform, "HandsMesh", true);
        Node(go.transform, "Arms", typeof(PlayerArms));
        var body = Node(go.transform, "Body", typeof(PlayerBody)).GetComponent<PlayerBody>();
        body.LowerBody = Node(body.transform, "Armature/Hips").transform;
        Node(body.transform, "Armature/Hips/Spine");
        Model(body.transform, "BodyMesh", true);
        Register("Player", go);
        return player;
    }

    private static InputActionAsset BuildInput()
    {
        var asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "Controls";
        var map = asset.AddActionMap("Player");
        foreach (var (name, binding) in new[] { ("PlayerLeftClick", "<Mouse>/leftButton"), ("PlayerRightClick", "<Mouse>/rightButton"), ("Reload", "<Keyboard>/r"), ("Interact", "<Keyboard>/e"), ("ChangeBait", "<Keyboard>/b"), ("ChangeSkin", "<Keyboard>/t"), ("Inspect", "<Keyboard>/f") })
            map.AddAction(name, InputActionType.Button, binding);
        asset.Enable();
        return asset;
    }

    private static void BuildBoat()
    {
        var go = new GameObject("Boat");
        go.SetActive(false);
        go.AddComponent<NetworkObject>();
        var rig = go.AddComponent<Rigidbody>();
        go.AddComponent<RigidbodySync>()._rig = rig;
        var boat = go.AddComponent<Boat>();
        boat.HiddenPhysicsRig = rig;
        boat.VisualBoat = Node(go.transform, "Visual").transform;
        boat._skinRenderer = Model(boat.VisualBoat, "Hull");
        boat._skinPreset = ScriptableObject.CreateInstance<SkinPreset>();
        foreach (var (name, rarity) in new[] { ("Default", Rarity.Common), ("Rusty", Rarity.Uncommon), ("Ocean", Rarity.Rare), ("Gold", Rarity.Legendary) })
            boat._skinPreset._skins.Add(new ItemSkin(name, rarity, false, false, SkinNoise.None, SkinAffects.Albedo, Vector2.zero, Vector2.zero, Vector2.zero, 1f, 0f, 0f, Vector2.one, 0f, 0f, 0f, 0f));
        for (int i = 0; i < 3; i++)
        {
            var motor = Node(boat.VisualBoat, "Motors/Motor" + i, typeof(BoatMotor)).GetComponent<BoatMotor>();
            motor.Propeller = Node(motor.transform, "Propeller").transform;
            Model(motor.transform, "Model");
            boat._motors.Add(motor);
        }
        go.transform.position = SpawnManager.BoatSpawnPosition;
        go.SetActive(true);
    }
}
