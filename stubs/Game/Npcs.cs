// Stand-in for the game's NPCs, their quests and the interactables (Assembly-CSharp).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using UnityEngine;

public enum QuestType { Get, Money, Sell, Kill }
public enum QuestLineType { Start, Progress, Complete, Trade }

public class NPCQuest : ScriptableObject
{
    public QuestType Type;
    public Item ItemToGet;
    public int Reward;
    public string Title = "";
}

public class Interactable : MonoBehaviour
{
    private static readonly Dictionary<Collider, Interactable> _byCollider = new Dictionary<Collider, Interactable>();
    protected Collider _interactCol;
    protected Transform _textTarget;
    protected GameObject[] _modelsToOutline = new GameObject[0];
    public Transform TextTarget => _textTarget ? _textTarget : transform;
    public virtual bool InteractableWhenHoldingItem => false;
    public static Interactable Get(Collider col)
    {
        if (!col) return null;
        if (_byCollider.TryGetValue(col, out var i) && i) return i;
        i = col.GetComponentInParent<Interactable>();
        return i && i._interactCol == col ? i : null;
    }
    protected virtual void OnEnable() { if (_interactCol) _byCollider[_interactCol] = this; }
    protected virtual void OnDisable() { if (_interactCol && Get(_interactCol) == this) _byCollider.Remove(_interactCol); }
    public virtual void Hover() { }
    public virtual void UnHover() { }
    public virtual void Interact(Player player) { }
}

public class QuestInteractable : Interactable { }

public class NPCInteractable : Interactable
{
    private NPC _npc;
    private string _hoverText = "";
    public NPC Npc => _npc ? _npc : _npc = GetComponentInParent<NPC>();
    public string HoverText => _hoverText;
    public override bool InteractableWhenHoldingItem => true;
    public override void Hover()
    {
        base.Hover();
        _hoverText = (Npc ? Npc.name : name) + "\n" + SpriteManager.GetPickUpInput();
        PlayerUI.SetLookAtText(_hoverText, TextTarget);
    }
    public override void UnHover() { base.UnHover(); PlayerUI.HideLookAtText(_hoverText); }
    public override void Interact(Player player) { if (Npc) Npc.OnInteract(player); }
}

public class NPC : MonoBehaviour
{
    public enum MouthState { Closed, Open }
    private byte _id;
    private List<NPCQuest> _quests = new List<NPCQuest>();
    private QuestInteractable questInteractable;
    private Interactable _characterInteractable;
    private AudioSource _mouthSource;
    private Transform _mouthLower;
    private Transform _mouthUpper;
    private SkinnedMeshRenderer _outfit;
    private MouthState _mouthState;
    private byte _speakMovementsLeft;
    private byte _questIndex;
    public byte ID => _id;
    public List<NPCQuest> Quests => _quests;
    public NPCQuest CurrentQuest => _quests.Count == 0 ? null : _quests[Mathf.Min(_questIndex, _quests.Count - 1)];
    public string LastText { get; private set; }

    private void Awake() => NPCManager.Register(this);
    private void OnDestroy() => NPCManager.Unregister(this);

    public void OnInteract(Player player)
    {
        if (player && player == Player.LocalPlayer && Server.Instance) Server.Instance.TakeItemFromNpc(player, _id);
    }

    public void OnTriggerStay(Collider other)
    {
        if (!Server.Instance || !Server.Instance.IsServerInitialized || !_quests.Any(q => q && (q.Type == QuestType.Money || q.Type == QuestType.Sell))) return;
        var item = ItemManager.Get(other);
        if (!item || item.SyncedHolder || item.IsDestroying || item.IgnoredByMoneyNPC) return;
        int worth = item.TotalWorth;
        MoneyManager.AddMoney(worth, item.LastHolder);
        item.DestroyItem();
        if (NPCManager.Instance) NPCManager.Instance.Speak(_id, _questIndex, 0, 0, QuestLineType.Trade);
    }

    internal void ServerTakeItem(Player player)
    {
        var quest = CurrentQuest;
        if (!quest) { NPCManager.Instance.Speak(_id, 0, 0, 0, QuestLineType.Start); return; }
        var held = player.Holding ? player.Holding.HeldItem : null;
        if (quest.Type == QuestType.Get && held && quest.ItemToGet && held.ID == quest.ItemToGet.ID)
        {
            held.DestroyItem();
            if (quest.Reward > 0) MoneyManager.AddMoney(quest.Reward, player);
            byte done = _questIndex;
            if (_questIndex < _quests.Count - 1) _questIndex++;
            NPCManager.Instance.Speak(_id, done, 0, 1, QuestLineType.Complete);
            return;
        }
        NPCManager.Instance.Speak(_id, _questIndex, 0, 0, quest.Type == QuestType.Get ? QuestLineType.Progress : QuestLineType.Trade);
    }

    public void SetNpcText(byte questIndex, byte progression, byte lineIndex, QuestLineType lineType)
    {
        var quest = questIndex < _quests.Count ? _quests[questIndex] : null;
        string line = lineType == QuestLineType.Trade ? "Drop your catch here and I'll pay what it's worth."
            : !quest ? "Hello there."
            : lineType == QuestLineType.Complete ? "Thank you! Here is your reward of $" + quest.Reward.ToString("N0") + "."
            : quest.Type == QuestType.Get && quest.ItemToGet ? "Bring me a " + quest.ItemToGet.GetName() + ". (" + progression + "/1)"
            : quest.Title;
        LastText = name + ": " + line;
        PlayerUI.SetNpcText(LastText, _characterInteractable ? _characterInteractable.TextTarget : transform);
        _speakMovementsLeft = (byte)Mathf.Clamp(LastText.Length / 5, 4, 80);
        if (isActiveAndEnabled) StartCoroutine(SpeakEffects());
    }

    private IEnumerator SpeakEffects()
    {
        if (_mouthSource) { _mouthSource.volume = 1f; _mouthSource.Play(); }
        while (_speakMovementsLeft > 0)
        {
            _mouthState = _mouthState == MouthState.Open ? MouthState.Closed : MouthState.Open;
            if (_mouthLower) _mouthLower.localScale = _mouthState == MouthState.Open ? new Vector3(1f, 1.3f, 1f) : Vector3.one;
            _speakMovementsLeft--;
            yield return new WaitForSeconds(0.08f);
        }
        _mouthState = MouthState.Closed;
        if (_mouthLower) _mouthLower.localScale = Vector3.one;
        if (_mouthSource) _mouthSource.Stop();
    }
}

public class NPCManager : NetworkBehaviour
{
    private static readonly Dictionary<byte, NPC> _idToNpc = new Dictionary<byte, NPC>();
    public static NPCManager Instance { get; private set; }
    public static NPC GetNpc(byte id) => _idToNpc.TryGetValue(id, out var npc) && npc ? npc : null;
    internal static void Register(NPC npc) => _idToNpc[npc.ID] = npc;
    internal static void Unregister(NPC npc) { if (_idToNpc.TryGetValue(npc.ID, out var n) && n == npc) _idToNpc.Remove(npc.ID); }
    private void Awake() => Instance = this;
    internal void Speak(byte npcId, byte questIndex, byte lineIndex, byte progression, QuestLineType lineType) => ObserverSpeak(npcId, questIndex, lineIndex, progression, (byte)lineType);
    private void ObserverSpeak(byte npcId, byte questIndex, byte lineIndex, byte progression, byte lineType)
    {
        var npc = GetNpc(npcId);
        if (npc) npc.SetNpcText(questIndex, progression, lineIndex, (QuestLineType)lineType);
    }
}

public static class NpcUI
{
    public static bool NPCDialougeOpen { get; set; }
}
