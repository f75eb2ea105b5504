// Stand-in for the game's UI classes, bosses and small client services (Assembly-CSharp): text and state held, nothing drawn.
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// UI behaviours that read shared static state and copy it into text, bar fill amounts and active
/// flags. ItemUI and WeaponUI follow PlayerUI's look-at text and inspected item in LateUpdate.
/// JournalUI creates and fills one slot per GameInfo creature each time it is enabled. RadarUI
/// places the dots of unlocked islands relative to the local player, and VitalsUI turns health and
/// fullness into bar fills. BossManager scans ItemManager's items every Update for a live boss
/// creature, starts it with a tick deadline, shows BossUI and plays music, and on the server
/// destroys the boss once that tick is reached. The remaining static classes mostly hold settings,
/// chat lines and localized strings.
/// </summary>
public class Bonus
{
    public string Name;
    public float Multiplier;
    public Bonus() { }
    public Bonus(string name, float multiplier) { Name = name; Multiplier = multiplier; }
}

public class BonusScoreRow : MonoBehaviour { }

public class DripText : MonoBehaviour
{
    public bool IsDrip { get; private set; }
    public void SetDrip(bool drip) { IsDrip = drip; gameObject.SetActive(drip); }
}

public class ItemUI : MonoBehaviour
{
    private static ItemUI _instance;
    private TextMeshProUGUI _lookingAtText;
    private DripText _dripText;
    private bool _isShowingLookAtText;
    private Transform _lookAtTarget;
    private Vector3 _textOffset = new Vector3(0f, 0.5f, 0f);
    private string _shownText;
    public static ItemUI Instance => _instance;
    private void Awake() => _instance = this;
    public void SetLookAtText(string text, Transform target)
    {
        _shownText = text; _lookAtTarget = target; _isShowingLookAtText = true;
        if (_lookingAtText) _lookingAtText.text = text;
        var item = target ? target.GetComponentInParent<Item>() : null;
        if (_dripText) _dripText.SetDrip(item && item.Creature && item.Creature.IsDrip);
    }
    public void UpdateLookAtText(string text) { _shownText = text; if (_isShowingLookAtText && _lookingAtText) _lookingAtText.text = text; }
    public void HideLookAtText(string text) { if (_isShowingLookAtText && (text == _shownText || _lookingAtText && text == _lookingAtText.text)) ForceHideLookAtText(); }
    public void ForceHideLookAtText()
    {
        _isShowingLookAtText = false; _lookAtTarget = null; _shownText = null;
        if (_lookingAtText) _lookingAtText.text = "";
        if (_dripText) _dripText.SetDrip(false);
    }
    private void LateUpdate()
    {
        string text = PlayerUI.LookAtText;
        if (text == _shownText && (!_isShowingLookAtText || PlayerUI.LookAtTarget == _lookAtTarget)) return;
        if (text == null) { if (_isShowingLookAtText) HideLookAtText(_shownText); }
        else if (!_isShowingLookAtText || PlayerUI.LookAtTarget != _lookAtTarget) { SetLookAtText(text, PlayerUI.LookAtTarget); _shownText = text; }
        else UpdateLookAtText(text);
    }
}

public class WeaponUI : MonoBehaviour
{
    private Item _inspectedItem;
    private TextMeshProUGUI _descriptionText;
    private string _extraDescription = "";
    public void UpdateInspectedItemText()
    {
        if (!_descriptionText) return;
        var item = _inspectedItem;
        if (!item) { _descriptionText.text = ""; return; }
        var lines = new List<string> { item.GetName(), "$" + item.TotalWorth.ToString("N0"), item.RandomizedWeight.ToString("0.##") + " kg" };
        if (item.Cookness > 0f) lines.Add("Cooked " + GameInfo.CooknessWorthCurve.Evaluate(item.Cookness).ToString("0.##") + "x");
        if (item.Weapon && item.Weapon.Attachments) lines.Add(item.Weapon.Attachments.GetAttachmentInfo());
        if (!string.IsNullOrEmpty(_extraDescription)) lines.Add(_extraDescription);
        _descriptionText.text = string.Join("\n", lines);
    }
    private void LateUpdate() { if (PlayerUI.InspectedItem != _inspectedItem) { _inspectedItem = PlayerUI.InspectedItem; UpdateInspectedItemText(); } }
}

public class InventorySlot : MonoBehaviour
{
    private MeshFilter _filter;
    private RawImage _itemImage;
    private RectTransform _slot;
    private TextMeshProUGUI _amountText;
    public Item Item { get; private set; }
    public byte SkinIndex { get; private set; }
    public bool IsSelected { get; private set; }
    public void SetItem(Item item)
    {
        Item = item;
        if (_filter) _filter.sharedMesh = item ? item.Mesh : null;
        if (_amountText) _amountText.text = item ? item.GetName() : "";
        ApplySkin(item);
    }
    public void ApplySkin(Item item) { SkinIndex = item ? item.CurSkin : (byte)0; }
    public void Select() => IsSelected = true;
    public void Deselect() => IsSelected = false;
}

public class JournalSlot : MonoBehaviour
{
    private MeshFilter _filter;
    private TextMeshProUGUI _baitText;
    private TextMeshProUGUI _nameText;
    public Creature Creature { get; private set; }
    public void SetCreature(Creature creature)
    {
        Creature = creature;
        bool known = creature && SaveManager.CurServerSave != null && SaveManager.GetSavedCreature(creature).BeenCaught;
        if (_filter) _filter.sharedMesh = creature ? creature.Mesh : null;
        if (_nameText) _nameText.text = known ? creature.GetName() : "???";
        if (_baitText) _baitText.text = known && creature.BaitForCreature ? creature.BaitForCreature.Name : "";
    }
    internal static JournalSlot Create(Transform page, int index)
    {
        var go = new GameObject("Slot" + index, typeof(RectTransform)); go.transform.SetParent(page, false);
        var model = new GameObject("Model", typeof(RectTransform)); model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshRenderer>();
        var slot = go.AddComponent<JournalSlot>();
        slot._filter = model.AddComponent<MeshFilter>();
        slot._nameText = new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>(); slot._nameText.transform.SetParent(go.transform, false);
        slot._baitText = new GameObject("Bait", typeof(RectTransform)).AddComponent<TextMeshProUGUI>(); slot._baitText.transform.SetParent(go.transform, false);
        return slot;
    }
}

// The journal page: each time it is shown it fills one slot per journal creature, in the game's order.
public class JournalUI : MonoBehaviour
{
    private readonly List<JournalSlot> _slots = new List<JournalSlot>();
    private void OnEnable()
    {
        var creatures = GameInfo.AllCreatures;
        while (_slots.Count < creatures.Count) _slots.Add(JournalSlot.Create(transform, _slots.Count));
        for (int i = 0; i < _slots.Count; i++)
        {
            _slots[i].gameObject.SetActive(i < creatures.Count);
            if (i < creatures.Count) _slots[i].SetCreature(creatures[i]);
        }
    }
}

public class MapDot : MonoBehaviour
{
    private Image _dot;
}

public class RadarUI : MonoBehaviour
{
    private MapDot[] _islandDots = new MapDot[0];
    private float _radarRange = 1000f;
    private float _radarRadius = 100f;
    private void Update() => UpdateIslandDots();
    private void UpdateIslandDots()
    {
        for (int i = 0; i < _islandDots.Length; i++)
        {
            var dot = _islandDots[i];
            var info = IslandManager.GetIslandInfo(i);
            if (!dot) continue;
            bool visible = info != null && i < OnlineIslandManager.MaxIslandUnlocked;
            dot.gameObject.SetActive(visible);
            if (visible) UpdateDot(dot, info.IslandPosition);
        }
    }
    public void UpdateDot(MapDot dot, Vector3 worldPos)
    {
        var player = Player.LocalPlayer;
        var rect = dot ? dot.transform as RectTransform : null;
        if (!rect || !player) return;
        Vector3 delta = worldPos - player.transform.position;
        var flat = new Vector2(delta.x, delta.z) / _radarRange * _radarRadius;
        rect.anchoredPosition = Vector2.ClampMagnitude(flat, _radarRadius);
    }
}

public class MinimapHandler : MonoBehaviour
{
    public static MinimapHandler instance;
    public bool ShowRescueMarker { get; private set; }
    private void Awake() => instance = this;
    public void RescueCreature(bool showMarker) => ShowRescueMarker = showMarker;
}

public class VitalsUI : MonoBehaviour
{
    private Image _healthPercent;
    private Image _fullnessImage;
    private Image _fullnessPercent;
    private Image _fullnessPercentLerped;
    private void Update()
    {
        var vitals = Player.LocalPlayer ? Player.LocalPlayer.Vitals : null;
        if (!vitals) return;
        float health = vitals.Health / (float)PlayerVitals._maxHealth, fullness = vitals.Fullness / (float)PlayerVitals._maxFullness;
        if (_healthPercent) _healthPercent.fillAmount = health;
        if (_fullnessPercent) _fullnessPercent.fillAmount = fullness;
        if (_fullnessPercentLerped) _fullnessPercentLerped.fillAmount = Mathf.Lerp(_fullnessPercentLerped.fillAmount, fullness, Time.deltaTime * 5f);
        if (_fullnessImage) _fullnessImage.enabled = fullness < 1f;
    }
}

public class BossUI : MonoBehaviour
{
    private static BossUI _instance;
    private CanvasGroup _canvas;
    private TextMeshProUGUI _bossNameText;
    private Image _bossHealthBar;
    public static bool Shown { get; private set; }
    private void Awake() => _instance = this;
    public static void Toggle(bool to) { if (_instance) _instance.ToggleBossUI(to); }
    public void ToggleBossUI(bool to)
    {
        Shown = to;
        if (_canvas) _canvas.alpha = to ? 1f : 0f;
        if (_bossNameText) _bossNameText.text = to && BossManager.Boss ? BossManager.Boss.GetName() : "";
    }
    private void Update() { var boss = BossManager.Boss; if (Shown && boss && _bossHealthBar) _bossHealthBar.fillAmount = boss.Hp / (float)Mathf.Max(1, boss.MaxHp); }
}

public class BossManager : NetworkBehaviour
{
    public static Creature Boss { get; private set; }
    public static uint BossSpawnTick { get; private set; }
    public static uint BossLeavesTick { get; private set; }
    private static bool IsBoss(Creature c) => c && c.BossType != BossType.None && c.BossType != BossType.NotBoss && !c.IsDead && !c.IsDestroying && c.IsSpawned;
    public static void StartBoss(Creature boss)
    {
        var time = InstanceFinder.TimeManager;
        Boss = boss;
        BossSpawnTick = time != null ? time.Tick : 0;
        BossLeavesTick = BossSpawnTick + (time != null ? (uint)Mathf.RoundToInt(boss._bossTimeInSeconds * time.TickRate) : 0);
        BossUI.Toggle(true);
        MusicManager.PlayMusic(boss.BossType == BossType.MiniBoss ? "BossFightMini" : "BossFight1", null, 1f, true);
    }
    public static void EndBoss()
    {
        var name = Boss && Boss.BossType == BossType.MiniBoss ? "BossFightMini" : "BossFight1";
        Boss = null; BossSpawnTick = BossLeavesTick = 0;
        BossUI.Toggle(false);
        MusicManager.StopMusic(name, null);
    }
    private void Update()
    {
        if (Boss && !IsBoss(Boss)) EndBoss();
        if (!Boss) { var next = ItemManager.Items.Values.OfType<Creature>().FirstOrDefault(IsBoss); if (next) StartBoss(next); }
        var time = InstanceFinder.TimeManager;
        if (Boss && IsServerInitialized && time != null && BossLeavesTick != 0 && time.Tick >= BossLeavesTick) { Boss.DestroyItem(); EndBoss(); }
    }
}

public static class SpriteManager
{
    public static string PickUpKey { get; set; } = "E";
    public static string GetPickUpInput() => "<sprite name=\"" + PickUpKey + "\">";
}

public static class ChatManager
{
    public static readonly List<string> Messages = new List<string>();
    public static bool IsTyping { get; set; }
    public static void ChatMessage(string message) => Messages.Add(message);
}

public static class PauseManager
{
    public static bool IsPaused { get; set; }
}

public static class ClientSettings
{
    public static bool CheatsEnabled { get; set; }
}

public static class LocalizationManager
{
    // The game's own UI strings, shipped as an English string table.
    static LocalizationManager()
    {
        var table = ScriptableObject.CreateInstance<UnityEngine.Localization.Tables.StringTable>();
        table.SharedData = ScriptableObject.CreateInstance<UnityEngine.Localization.Tables.SharedTableData>(); table.SharedData.TableCollectionName = "UI";
        table.AddEntry("Killed", "Killed");
        table.AddEntry("Attachments", "Attachments");
        Resources.Register("UI_en", table);
    }
    public static LocalizedString KilledLocalized { get; set; } = new LocalizedString("UI", "Killed");
    public static LocalizedString AttachmentsLocalized { get; set; } = new LocalizedString("UI", "Attachments");
}
