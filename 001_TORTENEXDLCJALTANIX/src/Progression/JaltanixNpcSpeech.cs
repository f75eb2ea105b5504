using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Progression;

// Runs the native NPC speech routine for add-on NPCs, with their own voice and pitch.
internal sealed class JaltanixNpcSpeech : MonoBehaviour
{
    static readonly MethodInfo speakEffects = AccessTools.Method(typeof(NPC), "SpeakEffects");
    static readonly MethodInfo cancelTween = AccessTools.Method(AccessTools.TypeByName("LeanTween"), "cancel", new[] { typeof(GameObject) });
    NPC npc; Coroutine speaking; AudioSource source; Transform lower, upper;
    bool initialized;
    AudioClip assignedVoice;
    float assignedPitch;
    static JaltanixNpcSpeech activeSpeaker;
    Vector3 restLower, restUpper; Quaternion restRotation;

    // A voice takes effect only when bound before the component initializes.
    internal static void Bind(NPC npc, AudioClip voice = null, float pitch = 0f)
    {
        if (!npc) return;
        // Reuses an existing component, so repeated binds never stack components.
        var bound = npc.GetComponent<JaltanixNpcSpeech>() ?? npc.gameObject.AddComponent<JaltanixNpcSpeech>();
        if (voice) { bound.assignedVoice = voice; bound.assignedPitch = pitch; }
    }

    void Start() => Initialize();

    void Initialize()
    {
        if (initialized) return; initialized = true;
        npc = GetComponent<NPC>();
        source = Content.Fauna.FaunaPack.Read<AudioSource>(npc, "_mouthSource");
        lower = Content.Fauna.FaunaPack.Read<Transform>(npc, "_mouthLower");
        upper = Content.Fauna.FaunaPack.Read<Transform>(npc, "_mouthUpper");
        if (lower) { restLower = lower.localScale; restRotation = lower.localRotation; }
        if (upper) restUpper = upper.localScale;
        if (source)
        {
            if (assignedVoice) source.clip = assignedVoice;
            // Without an assigned pitch, NPC IDs 200-206 pick from the table; other IDs clamp to
            // its ends.
            source.pitch = assignedPitch > 0f ? assignedPitch : new[] { .83f, 1.16f, .96f, 1.27f, .73f, 1.07f, .9f }[Mathf.Max(0, Mathf.Min(6, npc.ID - 200))];
            source.loop = true; source.spatialBlend = 1f; source.minDistance = 2f; source.maxDistance = 14f;
        }
        // This NPC's pivot does not sit at its feet, so stand it on the floor below.
        if (npc.ID == 206) GroundFeet();
    }

    void GroundFeet()
    {
        if (!Physics.Raycast(transform.position + Vector3.up * 1.5f, Vector3.down, out var floor, 12f,
                GameInfo.LevelLayer, QueryTriggerInteraction.Ignore) || floor.normal.y < .65f) return;
        float feet = float.PositiveInfinity;
        // Starts at infinity so the lowest enabled skinned mesh sets the feet; with no meshes, the
        // pivot is used.
        foreach (var body in GetComponentsInChildren<SkinnedMeshRenderer>()) if (body.enabled) feet = Mathf.Min(feet, body.bounds.min.y);
        if (float.IsInfinity(feet)) feet = transform.position.y;
        // Lifts by 0.015 so the feet sit just above the floor rather than clipping into it.
        transform.position += Vector3.up * (floor.point.y - feet + .015f);
    }

    // Starts the mouth and voice animation for a dialogue line of an add-on NPC.
    internal static void Say(NPC npc, string text)
    {
        // Only NPC IDs 200-214 are handled.
        if (!npc || npc.ID < 200 || npc.ID > 214) return;
        Bind(npc);
        npc.GetComponent<JaltanixNpcSpeech>().Begin(text);
    }

    void Begin(string text)
    {
        Initialize();
        // The native routine needs a voice source and both mouth bones.
        if (!source || !source.clip || !lower || !upper) return;
        // Only one NPC speaks at a time; starting a new speaker silences the previous one.
        if (activeSpeaker && activeSpeaker != this) activeSpeaker.Stop();
        Stop(); activeSpeaker = this;
        // About one mouth movement per five characters, kept within 4 to 80. For example, a
        // 120-character line gives 24.
        int words = System.Math.Max(4, System.Math.Min(80, (text ?? "").Length / 5));
        Content.Fauna.FaunaPack.Write(npc, "_speakMovementsLeft", (byte)words);
        speaking = npc.StartCoroutine((IEnumerator)speakEffects.Invoke(npc, null));
    }

    void Update()
    {
        // Stop once the dialogue closes, the UI is disabled or the local player walks away.
        if (speaking != null && (!NpcUI.NPCDialougeOpen || !Player.LocalPlayer || PlayerUI.UIDisabled
                || Vector3.Distance(Player.LocalPlayer.Transform.position, transform.position) > 6f))
            Stop();
    }

    void Stop()
    {
        // Runs safely when nothing is playing; it also resets the mouth bones to the poses
        // captured in Initialize.
        if (activeSpeaker == this) activeSpeaker = null;
        if (speaking != null && npc) npc.StopCoroutine(speaking);
        speaking = null;
        if (source) { Cancel(source.gameObject); source.Stop(); source.volume = 0f; }
        if (npc)
        {
            Content.Fauna.FaunaPack.Write(npc, "_speakMovementsLeft", (byte)0);
            // Reset the native mouth state to its first value.
            FieldInfo state = AccessTools.Field(typeof(NPC), "_mouthState");
            state.SetValue(npc, System.Enum.ToObject(state.FieldType, 0));
        }
        if (lower) { Cancel(lower.gameObject); lower.localScale = restLower; lower.localRotation = restRotation; }
        if (upper) { Cancel(upper.gameObject); upper.localScale = restUpper; }
    }

    // Cancels LeanTween animations on the target when LeanTween is present.
    static void Cancel(GameObject target) { if (cancelTween != null) cancelTween.Invoke(null, new object[] { target }); }

    void OnDisable() => Stop();
}
