// Stand-in for the game's GameInfo (Assembly-CSharp): the item, bait, creature and attachment tables and shared settings.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameInfo : MonoBehaviour
{
    private static Dictionary<byte, Item> _allItems = new Dictionary<byte, Item>();
    private static Dictionary<byte, Item> _idToSpawnable = new Dictionary<byte, Item>();
    private static Dictionary<string, Item> _nameToSpawnable = new Dictionary<string, Item>();
    private static List<BaitInfo> _allBaits = new List<BaitInfo>();
    private static List<Creature> _allCreatures = new List<Creature>();
    private static List<AttachmentInfo> _allAttachments = new List<AttachmentInfo>();
    public List<Item> Items = new List<Item>();
    public List<Item> Spawnables = new List<Item>();
    public List<BaitInfo> Baits = new List<BaitInfo>();
    public List<AttachmentInfo> Attachments = new List<AttachmentInfo>();
    public Player Player;
    public PlayerInput PlayerInput;

    public static LayerMask LevelLayer = 1 << 0 | 1 << 11;
    public static LayerMask PlayerLayers = 1 << 8 | 1 << 9;
    public static LayerMask BoatLayer = 1 << 10;
    public static LayerMask ProjectileHitLayer = 1 << 0 | 1 << 8 | 1 << 10 | 1 << 11 | 1 << 12;
    public static Color CommonColor = new Color(0.8f, 0.8f, 0.8f);
    public static Color UncommonColor = new Color(0.3f, 0.85f, 0.3f);
    public static Color RareColor = new Color(0.25f, 0.55f, 1f);
    public static Color LegendaryColor = new Color(1f, 0.7f, 0.1f);
    public static AnimationCurve CooknessWorthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.5f, 1.5f), new Keyframe(1f, 0.5f));
    public static PlayerInput Input { get; private set; }
    public static Player PlayerPrefab { get; private set; }
    public static Camera CurCamera => Camera.main;
    public static IReadOnlyDictionary<byte, Item> AllItems => _allItems;
    public static List<BaitInfo> AllBaits => _allBaits;
    public static List<Creature> AllCreatures => _allCreatures;
    public static List<AttachmentInfo> AllAttachments => _allAttachments;

    private void Awake()
    {
        _allItems.Clear(); _idToSpawnable.Clear(); _nameToSpawnable.Clear(); _allBaits.Clear(); _allCreatures.Clear(); _allAttachments.Clear();
        foreach (var item in Items) if (item) _allItems[item.ID] = item;
        foreach (var item in Spawnables)
        {
            if (!item) continue;
            _allItems[item.ID] = item; _idToSpawnable[item.ID] = item; _nameToSpawnable[item.name] = item;
            if (item.Creature && !item.Creature.ExcludeFromJournal) _allCreatures.Add(item.Creature);
        }
        _allBaits.Add(null);
        _allBaits.AddRange(Baits);
        _allAttachments.AddRange(Attachments);
        if (PlayerInput) Input = PlayerInput;
        if (Player) PlayerPrefab = Player;
    }

    public static Item GetSpawnable(byte id) => _idToSpawnable.TryGetValue(id, out var item) ? item : null;
    public static Item GetSpawnable(string name) => _nameToSpawnable.TryGetValue(name, out var item) ? item : null;
    public static Item IDToItem(byte id) => _allItems.TryGetValue(id, out var item) ? item : null;
    public static byte GetIndexOfBait(BaitInfo bait) { int i = bait ? _allBaits.IndexOf(bait) : -1; return i < 0 ? (byte)0 : (byte)i; }
    public static byte GetIndexOfAttachment(AttachmentInfo info) { int i = info ? _allAttachments.IndexOf(info) : -1; return i < 0 ? byte.MaxValue : (byte)i; }
}
