using System.Linq;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;

/// <summary>
/// Local swim animation for the late ordinary fish 144-147 on every peer: the tail and fins beat
/// and the lower jaw breathes while the fish is free, faster the quicker it moves, thrash while it
/// is hooked or held alive, and rest once it is dead. Nothing is sent over the network.
/// </summary>
internal sealed class LuminousFishAnimation : MonoBehaviour
{
    private Creature fish;
    private Transform[] joints = new Transform[0];
    private Quaternion[] rests;
    private Transform jaw;
    private Quaternion jawRest;
    private float phase;

    private void Start()
    {
        fish = GetComponent<Creature>();
        Transform visual = transform.Find("LuminousVisual");
        if (!visual) { enabled = false; return; }
        Transform[] all = visual.GetComponentsInChildren<Transform>(true);
        joints = all.Where(t => t.name == "Tail" || t.name == "LeftFin" || t.name == "RightFin").ToArray();
        rests = joints.Select(t => t.localRotation).ToArray();
        jaw = all.FirstOrDefault(t => t.name == "LowerJaw");
        if (jaw) jawRest = jaw.localRotation;
        // Each fish starts at its own point of the beat so a school does not move in step.
        phase = (GetInstanceID() & 255) * .37f;
    }

    private void LateUpdate()
    {
        if (!fish) return;
        bool alive = fish._hp.Value > 0, free = NativeFishCombat.Free(fish);
        Rigidbody body = fish.Rig;
        // The beat runs at 4 rad/s at rest plus 0.5 per unit of speed (at most 10 rad/s); a caught
        // fish thrashes at 14.
        float rate = free ? 4f + Mathf.Min(12f, body ? body.linearVelocity.magnitude : 0f) * .5f : 14f;
        float beat = alive ? Mathf.Sin(Time.time * rate + phase) : 0f;
        for (int i = 0; i < joints.Length; i++)
        {
            Transform joint = joints[i];
            if (!joint) continue;
            // The tail sways sideways; the fins flap in opposite directions around the body axis.
            joint.localRotation = rests[i] * (joint.name == "Tail" ? Quaternion.Euler(0f, beat * (free ? 18f : 30f), 0f)
                : Quaternion.Euler(0f, 0f, (joint.name == "LeftFin" ? -1f : 1f) * (alive ? 12f + beat * 14f : 25f)));
        }
        if (jaw) jaw.localRotation = jawRest * Quaternion.Euler(alive ? 5f + Mathf.Sin(Time.time * 1.6f + phase) * 3f + (free ? 0f : 14f) : 12f, 0f, 0f);
    }
}
