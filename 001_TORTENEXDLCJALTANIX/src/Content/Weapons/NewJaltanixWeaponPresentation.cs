/*
 * Drives the procedural first-person presentation of these weapons. Each LateUpdate reads the host
 * Weapon's private reload flag and Animation clip times and turns them into reload, inspect, equip
 * and shot phases. It asks NewJaltanixMotion for a Frame pose and hand keys, then writes the
 * result onto the visual root, magazine, bolt, feed cover and IK hand targets. Visual must be
 * assigned, normally by Bind, before Awake runs, because Awake looks up child transforms under it.
 * NewJaltanixRotary runs earlier each frame: it spins a rotor from trigger state, sets the fire
 * interval and motor audio, and takes the inspection rotor angle from the presentation.
 */
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

[DefaultExecutionOrder(-40)]
public sealed class NewJaltanixWeaponPresentation : MonoBehaviour
{
    /// <summary>
    /// Shared with NewJaltanixRotary, which uses the same flag to refuse and release the trigger
    /// while a reload runs.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Weapon, bool> Reloading = AccessTools.FieldRefAccess<Weapon, bool>("_isReloading");
    public Transform Visual, RightTarget, LeftTarget;
    public Vector3 LeftRest, RightRest, LeftPalmOffset, RightPalmOffset;
    public Quaternion LeftRotation, RightRotation;
    public Vector3 VisualRest;
    public Quaternion VisualRotation;
    public AudioClip EquipClip, InspectClip;
    /// <summary>
    /// -1 means no reload clip is being tracked; otherwise it holds the clip's normalized time,
    /// clamped to 0..1.
    /// </summary>
    public float ReloadProgress { get; private set; } = -1f;
    public float InspectionRotor { get; private set; }
    public float InspectionFeed { get; private set; }

    private Weapon weapon;
    private JaltanixWeapon marker;
    private Animation anim;
    private AudioSource reloadAudio, inspectAudio;
    private JaltanixGripState grip;
    private Transform magazine, bolt, feed, rearIron, frontIron, bipodLeft, bipodRight;
    private Renderer rearRenderer, frontRenderer, brakeRenderer;
    private Vector3 magazineRest, boltRest, magazineCentre, magazineSize, boltPalm, coverPalm;
    private Quaternion feedRest, magazineRotation, boltRotation;
    private Renderer magazineRenderer;
    private Vector3 releasePalm, feedPalm, motorPalm;
    private Quaternion[] rightReady, leftReady;
    private bool wasReload, wasInspect;
    private Player lastHolder;
    private NewJaltanixMotion.Frame lastInspectPose;
    private Vector3 lastInspectHand;
    private Quaternion lastInspectHandRotation;
    /// <summary>
    /// Starting at -100 makes shot age and equip time huge, so shot-only effects stay off. It also
    /// leaves the inspect-exit blend already complete (transition 1) until a real exit happens.
    /// </summary>
    private float shotAt = -100, equipAt = -100, inspectExitAt = -100;

    /// <summary>
    /// Converts the hand models' current poses into Visual-local space, so the new targets parented
    /// under Visual move with it. Palm offsets are each hand's rest minus its grip socket; Contact
    /// adds them back after turning them by a key's turn. LeftRest is shifted by the gap between
    /// the LeftGrip socket and the hand's grip centre, which puts the palm on the grip.
    /// </summary>
    public void Bind(Weapon w, Transform visual)
    {
        Visual = visual;
        VisualRest = visual.localPosition;
        VisualRotation = visual.localRotation;
        RightRotation = Quaternion.Inverse(visual.rotation) * w.HandModelRight.rotation;
        LeftRotation = Quaternion.Inverse(visual.rotation) * w.HandModelLeft.rotation;
        RightRest = visual.InverseTransformPoint(w.HandModelRight.position);
        RightPalmOffset = RightRest - visual.Find("RightGrip").localPosition;
        LeftRest = visual.InverseTransformPoint(w.HandModelLeft.position + visual.Find("LeftGrip").position - JaltanixHandRig.GripCentre(w.HandModelLeft));
        LeftPalmOffset = LeftRest - visual.Find("LeftGrip").localPosition;
        // For ID 246 the left hand is turned -35 degrees about forward. Its palm offset is turned
        // with it, and LeftRest is rebuilt from the grip so the palm keeps its distance from the
        // grip.
        if (w.ID == 246)
        {
            Quaternion angle = Quaternion.AngleAxis(-35, Vector3.forward);
            LeftRotation = angle * LeftRotation;
            LeftPalmOffset = angle * LeftPalmOffset;
            LeftRest = visual.Find("LeftGrip").localPosition + LeftPalmOffset;
        }
        RightTarget = Target("NewWeaponRightHand", RightRest, RightRotation);
        LeftTarget = Target("NewWeaponLeftHand", LeftRest, LeftRotation);
        foreach (bool right in new[] { true, false })
        {
            // Cloned so that the thumb edits below do not touch the original finger array.
            Quaternion[] pose = (Quaternion[])(right ? w.HandTransformsRight : w.HandTransformsLeft).FingerRots.Clone();
            Transform model = right ? w.HandModelRight : w.HandModelLeft;
            int index = 0;
            // Treats each direct child of the hand model as a finger root with three joints down
            // its first-child chain. The index therefore assumes FingerRots holds three entries
            // per finger in child order, the same layout Fingers uses with i % 3.
            foreach (Transform root in model)
            {
                Transform bone = root;
                for (int joint = 0; joint < 3; joint++)
                {
                    // The mid joint gets its 180-degree Y turn right-multiplied, in its own frame;
                    // the tip gets it left-multiplied, in the parent frame.
                    if (bone.name == "l_thumb_mid") pose[index] *= Quaternion.Euler(0, 180, 0);
                    if (bone.name == "l_thumb_tip") pose[index] = Quaternion.Euler(0, 180, 0) * pose[index];
                    // Only the first two joints descend; the third is the chain's end, so GetChild
                    // is not called on it.
                    if (joint < 2) bone = bone.GetChild(0);
                    index++;
                }
            }
            // Replaces the weapon's hand transforms with versions parented to the new targets,
            // which is what lets LateUpdate steer the hands by moving the targets.
            WeaponPack.Write(w, right ? "_handTransformsRight" : "_handTransformsLeft", new HandTransforms(true, Vector3.zero, Quaternion.identity, pose, right ? RightTarget : LeftTarget));
        }
    }

    private Transform Target(string name, Vector3 pos, Quaternion rot)
    {
        // Created with worldPositionStays false, so pos and rot are read as local to Visual.
        Transform t = new GameObject(name).transform;
        t.SetParent(Visual, false);
        t.localPosition = pos;
        t.localRotation = rot;
        return t;
    }

    private void Awake()
    {
        weapon = GetComponent<Weapon>();
        marker = GetComponent<JaltanixWeapon>();
        anim = WeaponPack.Read<Animation>(weapon, "_anim");
        // Optional parts stay null when absent and are skipped later. The Release, Feed and Motor
        // sockets are read unconditionally.
        magazine = Visual.Find("MagazineVisual");
        bolt = Visual.Find("Bolt");
        feed = Visual.Find("FeedCover");
        rearIron = Visual.Find("RearIron");
        frontIron = Visual.Find("FrontIron");
        if (!rearIron && feed) rearIron = feed.Find("RearIron");
        bipodLeft = Visual.Find("BipodLeft");
        bipodRight = Visual.Find("BipodRight");
        Transform brake = Visual.Find("MuzzleBrake");
        if (brake) brakeRenderer = brake.GetComponent<Renderer>();
        if (magazine)
        {
            magazineRest = magazine.localPosition;
            magazineRotation = magazine.localRotation;
            magazineRenderer = magazine.GetComponent<Renderer>();
            // Mesh-space bounds; Contact uses the centre and extents to place palms on the
            // magazine's side or base.
            Bounds bounds = magazine.GetComponent<MeshFilter>().sharedMesh.bounds;
            magazineCentre = bounds.center;
            magazineSize = bounds.extents;
        }
        if (bolt)
        {
            boltRest = bolt.localPosition;
            boltRotation = bolt.localRotation;
            // Stored in bolt-local space so the hand contact travels with the bolt as it slides.
            boltPalm = bolt.InverseTransformPoint(Visual.Find("ActionHandSocket").position);
        }
        if (feed)
        {
            feedRest = feed.localRotation;
            coverPalm = feed.InverseTransformPoint(Visual.Find("CoverHandSocket").position);
        }
        releasePalm = Visual.Find("ReleaseHandSocket").localPosition;
        feedPalm = Visual.Find("FeedHandSocket").localPosition;
        motorPalm = Visual.Find("MotorHandSocket").localPosition;
        if (rearIron) rearRenderer = rearIron.GetComponent<Renderer>();
        if (frontIron) frontRenderer = frontIron.GetComponent<Renderer>();
        // For ID 244 the rear iron is reparented to the feed cover, keeping its world pose, so it
        // swings with the cover.
        if (weapon.ID == 244 && rearIron) rearIron.SetParent(feed, true);
        RefreshIronSights();
        // Fingers rebuilds every frame from these ready poses, so curl offsets never accumulate.
        rightReady = (Quaternion[])weapon.HandTransformsRight.FingerRots.Clone();
        leftReady = (Quaternion[])weapon.HandTransformsLeft.FingerRots.Clone();
        reloadAudio = NewJaltanixRotary.Audio(gameObject, false);
        reloadAudio.volume = 0.65f;
        inspectAudio = NewJaltanixRotary.Audio(gameObject, false);
        inspectAudio.volume = 0.3f;
        inspectAudio.clip = InspectClip;
    }

    public void Shot()
    {
        shotAt = Time.time;
    }

    private void Start()
    {
        grip = GetComponent<JaltanixGripState>();
    }

    private void LateUpdate()
    {
        if (!weapon || !Visual) return;
        // The equip timer restarts only when a new holder appears; dropping the weapon leaves it
        // unchanged.
        if (weapon.Holder != lastHolder)
        {
            lastHolder = weapon.Holder;
            if (lastHolder) equipAt = Time.time;
        }
        bool cycling = Reloading(weapon);
        float cycle = -1;
        if (cycling)
        {
            // ReloadLast takes priority when playing. If neither state exists, cycle stays -1 even
            // though the weapon is reloading.
            AnimationState reload = anim.IsPlaying("ReloadLast") ? anim["ReloadLast"] : anim["Reload"];
            if (reload != null) cycle = Mathf.Clamp01(reload.normalizedTime);
        }
        ReloadProgress = cycle;
        // Edge detection against wasReload starts the reload sound once per reload and stops it
        // when the flag drops.
        if (cycling && !wasReload)
        {
            reloadAudio.clip = marker.ReloadClip;
            reloadAudio.Play();
        }
        if (!cycling && wasReload) reloadAudio.Stop();
        wasReload = cycling;
        float age = Time.time - shotAt;
        // A running reload (cycle >= 0) suppresses inspection, so reload always wins.
        bool isInspecting = lastHolder && cycle < 0 && anim.IsPlaying("Inspect");
        float inspect = isInspecting ? Mathf.Clamp01(anim["Inspect"].normalizedTime) : -1;
        if (isInspecting && !wasInspect && InspectClip)
        {
            // 2D for the local owner, fully 3D for everyone else.
            inspectAudio.spatialBlend = lastHolder.Owner.IsLocalClient ? 0 : 1;
            inspectAudio.Play();
        }
        if (!isInspecting && wasInspect)
        {
            inspectAudio.Stop();
            inspectExitAt = Time.time;
        }
        wasInspect = isInspecting;
        // Equip phase is elapsed time over a per-ID duration. For ID 243, 0.275 s after equipping
        // gives 0.275/0.55 = 0.5.
        NewJaltanixMotion.Frame pose = NewJaltanixMotion.Evaluate(weapon.ID, cycle, inspect, (Time.time - equipAt) / (weapon.ID == 243 ? .55f : weapon.ID == 245 ? .88f : .8f), age);
        // For ID 245, 0.12 s after an exit gives 0.12/0.24 = 0.5, and SmoothStep(0, 1, 0.5) = 0.5.
        float transition = Mathf.SmoothStep(0, 1, (Time.time - inspectExitAt) / (weapon.ID == 243 ? .14f : weapon.ID == 245 ? .24f : .2f));
        // Eases the frame from the last inspected pose toward the live pose until the transition
        // reaches 1.
        if (!isInspecting && lastHolder && transition < 1) pose = InspectExit(lastInspectPose, pose, transition);
        InspectionRotor = pose.Rotor;
        InspectionFeed = pose.FeedJostle;
        bool foregrip = grip && grip.Equipped && grip.Owned;
        // With a foregrip, roll during reload or inspection is exaggerated by 8%.
        if (foregrip && (cycle >= 0 || isInspecting)) pose.Turn.z *= 1.08f;
        if (magazine)
        {
            magazine.localPosition = magazineRest + pose.Mag;
            magazine.localRotation = magazineRotation * Quaternion.Euler(pose.MagTurn);
            magazineRenderer.enabled = !pose.HideMagazine;
        }
        if (magazine && weapon.ID == 243)
            magazine.localScale = new Vector3(1, weapon.Attachments.ExtendedMag ? 1.28f : 1, 1);
        if (bolt)
        {
            bolt.localPosition = boltRest + Vector3.back * pose.Bolt;
            bolt.localRotation = boltRotation * Quaternion.AngleAxis(pose.BoltLift, Vector3.forward);
        }
        // The ID 246 cover hinges about Z; the others hinge about X.
        if (feed) feed.localRotation = feedRest * (weapon.ID == 246 ? Quaternion.Euler(0, 0, pose.Cover) : Quaternion.Euler(pose.Cover, 0, 0));
        // Targets and fingers return to rest every frame before keyed motion, so the result
        // depends only on this frame's phase.
        RightTarget.localPosition = RightRest;
        RightTarget.localRotation = RightRotation;
        LeftTarget.localPosition = LeftRest;
        LeftTarget.localRotation = LeftRotation;
        Fingers(true, 0);
        Fingers(false, 0);
        if (cycle >= 0 || isInspecting)
        {
            // Reload progress takes precedence over inspect progress as the key phase.
            float phase = cycle >= 0 ? cycle : inspect;
            // This value is passed as ApplyHand's right flag. With a foregrip or during inspection
            // the keys drive the right hand; otherwise they drive the left.
            bool leftBusy = foregrip || (cycle < 0 && isInspecting);
            NewJaltanixMotion.HandKey[] keys =
                weapon.ID == 245 && foregrip && cycle >= 0
                    ? NewJaltanixMotion.AbyssForegripReload
                    : NewJaltanixMotion.Service(weapon.ID, cycle < 0 && isInspecting);
            ApplyHand(keys, phase, leftBusy);
            if (weapon.ID == 245 && cycle >= 0 && !foregrip)
            {
                // ID 245 without a foregrip also drives the right hand from the third reload
                // entry, on the same reload progress.
                ApplyHand(NewJaltanixMotion.Reload[2].Right, cycle, true);
            }
        }
        else if (weapon.ID == 245 && age >= 0 && age < 1.25f)
        {
            // Post-shot cycling motion for ID 245 over 1.25 s; 0.5 s after a shot the phase is
            // 0.4.
            ApplyHand(NewJaltanixMotion.AbyssCycle, age / 1.25f, true);
        }
        if (!isInspecting && lastHolder && transition < 1)
        {
            // Blends the right hand back from where it stood on the last inspected frame.
            RightTarget.localPosition = Vector3.Lerp(lastInspectHand, RightTarget.localPosition, transition);
            RightTarget.localRotation = Quaternion.Slerp(lastInspectHandRotation, RightTarget.localRotation, transition);
        }
        if (isInspecting)
        {
            // The snapshot is taken after the hand keys but before idle sway and the 246 shake, so
            // those never enter the exit blend.
            lastInspectPose = pose;
            lastInspectHand = RightTarget.localPosition;
            lastInspectHandRotation = RightTarget.localRotation;
        }
        if (lastHolder && !weapon.IsAds && cycle < 0 && !isInspecting)
        {
            // Idle sway of 0.0014 units, at 1.8 rad/s for ID 243 and 1.15 rad/s otherwise, only
            // while held, not aiming, not reloading and not inspecting.
            pose.Shift.y += Mathf.Sin(Time.time * (weapon.ID == 243 ? 1.8f : 1.15f)) * .0014f;
        }
        if (weapon.ID == 246 && age < .07f)
        {
            // For ID 246, a fast ±0.16-degree pitch jitter lasts 0.07 s after each shot.
            pose.Turn.x += Mathf.Sin(Time.time * 113) * .16f;
        }
        if (!lastHolder)
        {
            pose.Shift = Vector3.zero;
            pose.Turn = Vector3.zero;
        }
        // Shift is scaled by the visual's own scale and rotated by its rest rotation, so Frame
        // shifts are expressed in the visual's axes.
        Visual.localPosition = VisualRest + VisualRotation * Vector3.Scale(pose.Shift, Visual.localScale);
        Visual.localRotation = VisualRotation * Quaternion.Euler(pose.Turn);
        // ID 246 requires a NewJaltanixRotary on the same object; it is fetched every frame.
        if (weapon.ID == 246) GetComponent<NewJaltanixRotary>().PresentInspection(pose.Rotor, isInspecting);
        if (bipodLeft)
        {
            // Both legs turn -96 degrees about X while held and return to 0 when unheld.
            bipodLeft.localRotation = Quaternion.Euler(lastHolder ? -96 : 0, 0, 0);
            bipodRight.localRotation = Quaternion.Euler(lastHolder ? -96 : 0, 0, 0);
        }
        // The brake is shown only when no barrel attachment is fitted (0).
        if (brakeRenderer) brakeRenderer.enabled = weapon.Attachments.BarrelAttachment == 0;
        RefreshIronSights();
    }

    /// <summary>
    /// Irons show only with no sight attachment (0). This runs from Awake and every LateUpdate, and
    /// other code may also call it.
    /// </summary>
    internal void RefreshIronSights()
    {
        if (!weapon) return;
        bool visible = weapon.Attachments.Sight == 0;
        SetIronVisible(rearIron, rearRenderer, visible);
        SetIronVisible(frontIron, frontRenderer, visible);
    }

    /// <summary>
    /// Writes only on change, and handles either argument being null independently.
    /// </summary>
    private static void SetIronVisible(Transform part, Renderer renderer, bool visible)
    {
        if (renderer && renderer.enabled != visible) renderer.enabled = visible;
        if (part && part.gameObject.activeSelf != visible) part.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Anchors are in Visual-local space and are read from the parts' current transforms, so
    /// LateUpdate places the magazine, bolt and cover before calling this. Magazine contact uses
    /// the +x side of the bounds for the right hand and -x for the left. Bolt and Cover fall back
    /// to the release socket when their part is missing.
    /// </summary>
    private Vector3 Contact(NewJaltanixMotion.HandKey key, bool right)
    {
        // A Hold contact returns the rest pose directly, ignoring the key's offset and turn.
        if (key.At == NewJaltanixMotion.Contact.Hold) return right ? RightRest : LeftRest;
        Vector3 anchor = key.At switch
        {
            NewJaltanixMotion.Contact.Magazine => Visual.InverseTransformPoint(magazine.TransformPoint(magazineCentre + Vector3.right * magazineSize.x * (right ? 1 : -1))),
            NewJaltanixMotion.Contact.MagazineBase => Visual.InverseTransformPoint(magazine.TransformPoint(magazineCentre + Vector3.down * magazineSize.y)),
            NewJaltanixMotion.Contact.Bolt => bolt
                ? Visual.InverseTransformPoint(bolt.TransformPoint(boltPalm))
                : releasePalm,
            NewJaltanixMotion.Contact.Cover => feed
                ? Visual.InverseTransformPoint(feed.TransformPoint(coverPalm))
                : releasePalm,
            NewJaltanixMotion.Contact.Feed => feedPalm,
            NewJaltanixMotion.Contact.Motor => motorPalm,
            NewJaltanixMotion.Contact.Receiver => releasePalm + new Vector3(right ? .075f : 0, .045f, -.02f),
            _ => releasePalm
        };
        Vector3 euler = key.Turn;
        // The right hand mirrors roll so the same keys serve both hands.
        if (right) euler.z = -euler.z;
        return anchor + key.Offset + Quaternion.Euler(euler) * (right ? RightPalmOffset : LeftPalmOffset);
    }

    private void ApplyHand(NewJaltanixMotion.HandKey[] keys, float phase, bool right)
    {
        // Hand picks the two keys bracketing the phase and the fraction p between them. Both
        // position and turn are interpolated by p.
        NewJaltanixMotion.Hand(keys, phase, out NewJaltanixMotion.HandKey before, out NewJaltanixMotion.HandKey after, out float p);
        Transform target = right ? RightTarget : LeftTarget;
        target.localPosition = Vector3.Lerp(Contact(before, right), Contact(after, right), p);
        Vector3 euler = Vector3.Lerp(before.Turn, after.Turn, p);
        if (right) euler.z = -euler.z;
        // The key turn is applied on top of the rest rotation captured in Bind.
        target.localRotation = Quaternion.Euler(euler) * (right ? RightRotation : LeftRotation);
        Fingers(right, Mathf.Lerp(before.Open, after.Open, p));
    }

    /// <summary>
    /// Joints 1 and 2 of each finger curl by -26·open and -16·open degrees about X, and joint 0 is
    /// untouched. For example, open 0.5 gives -13 and -8 degrees, and open 0 restores the ready
    /// pose exactly.
    /// </summary>
    private void Fingers(bool right, float open)
    {
        // Left fingers are left alone once the left hand has been parented to something other than
        // LeftTarget.
        if (!right && weapon.HandTransformsLeft.Parent != LeftTarget) return;
        Quaternion[] pose = right ? weapon.HandTransformsRight.FingerRots : weapon.HandTransformsLeft.FingerRots;
        Quaternion[] ready = right ? rightReady : leftReady;
        for (int i = 0; i < ready.Length; i++)
            pose[i] = ready[i] * Quaternion.Euler(i % 3 == 1 ? -26 * open : i % 3 == 2 ? -16 * open : 0, 0, 0);
    }

    /// <summary>
    /// Snaps straight to rest with no exit blend. Clearing wasInspect and resetting inspectExitAt
    /// means the next LateUpdate sees no falling edge and starts no exit transition.
    /// </summary>
    internal void CancelInspectForFire()
    {
        if (!anim || !anim.IsPlaying("Inspect")) return;
        anim.Stop("Inspect");
        Visual.localPosition = VisualRest;
        Visual.localRotation = VisualRotation;
        if (inspectAudio) inspectAudio.Stop();
        InspectionFeed = 0;
        wasInspect = false;
        inspectExitAt = -100;
    }

    /// <summary>
    /// Only turn, shift, magazine, bolt, bolt lift and cover are blended, and FeedJostle fades to 0
    /// whatever the target. Rotor, MagTurn and HideMagazine keep the target frame's values.
    /// </summary>
    private static NewJaltanixMotion.Frame InspectExit(NewJaltanixMotion.Frame from,
                                                  NewJaltanixMotion.Frame to,
                                                  float t)
    {
        to.Turn = Vector3.Lerp(from.Turn, to.Turn, t);
        to.Shift = Vector3.Lerp(from.Shift, to.Shift, t);
        to.Mag = Vector3.Lerp(from.Mag, to.Mag, t);
        to.Bolt = Mathf.Lerp(from.Bolt, to.Bolt, t);
        to.BoltLift = Mathf.Lerp(from.BoltLift, to.BoltLift, t);
        to.Cover = Mathf.Lerp(from.Cover, to.Cover, t);
        to.FeedJostle = Mathf.Lerp(from.FeedJostle, 0, t);
        return to;
    }

    private void OnDisable()
    {
        // Parts are restored only when the component is disabled mid-inspection. Audio and edge
        // flags are always cleared, so re-enabling starts clean.
        if (wasInspect && Visual)
        {
            Visual.localPosition = VisualRest;
            Visual.localRotation = VisualRotation;
            if (magazine)
            {
                magazine.localPosition = magazineRest;
                magazine.localRotation = magazineRotation;
            }
            if (bolt)
            {
                bolt.localPosition = boltRest;
                bolt.localRotation = boltRotation;
            }
            if (feed) feed.localRotation = feedRest;
        }
        if (reloadAudio) reloadAudio.Stop();
        if (inspectAudio) inspectAudio.Stop();
        wasReload = false;
        wasInspect = false;
        InspectionFeed = 0;
        inspectExitAt = -100;
    }
}

/// <summary>
/// The lower order runs this before NewJaltanixWeaponPresentation, which is at -40, within each frame
/// stage.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class NewJaltanixRotary : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<Weapon, bool> Holding = AccessTools.FieldRefAccess<Weapon, bool>("_holdingFireInput");
    private static readonly AccessTools.FieldRef<Weapon, bool> Queued = AccessTools.FieldRefAccess<Weapon, bool>("_queuedShoot");
    private static readonly AccessTools.FieldRef<Weapon, float> Interval = AccessTools.FieldRefAccess<Weapon, float>("_timeBetweenShots");

    public Transform Rotor, Visual, Muzzle;
    public AudioClip MotorLoop, StartClip, StopClip, LowLoop, HighLoop;
    public float Speed { get; private set; }
    public bool TriggerHeld { get; private set; }
    public int AcceptedShots { get; private set; }
    public bool CanFire
    {
        get
        {
            // Starting from rest at the 1.2 s spin-up rate, Speed reaches 1/3 after 0.4 s of
            // holding the trigger.
            return TriggerHeld && Speed >= 1f / 3 && weapon &&
                weapon.Holder && !weapon.Holder.BlockInputs && !NewJaltanixWeaponPresentation.Reloading(weapon);
        }
    }

    private Weapon weapon;
    private AudioSource motor, low, high, transients;
    private float angle, lastShot = -100, cosmeticAngle;
    private bool running;
    private AudioManager audioManager;

    /// <summary>
    /// Audio factory shared by both classes. Sources start 2D and route to the fx mixer group when
    /// an AudioManager instance exists.
    /// </summary>
    internal static AudioSource Audio(GameObject owner, bool loop)
    {
        AudioSource source = owner.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.minDistance = 3;
        source.maxDistance = 35;
        source.spatialBlend = 0;
        AudioManager manager = (AudioManager)AccessTools.Field(typeof(AudioManager), "_instance").GetValue(null);
        if (manager) source.outputAudioMixerGroup = WeaponPack.Read<UnityEngine.Audio.AudioMixerGroup>(manager, "_fxGroup");
        return source;
    }

    private void Awake()
    {
        weapon = GetComponent<Weapon>();
        audioManager = (AudioManager)AccessTools.Field(typeof(AudioManager), "_instance").GetValue(null);
        motor = Audio(gameObject, true);
        low = Audio(gameObject, true);
        high = Audio(gameObject, true);
        transients = Audio(gameObject, false);
        motor.clip = MotorLoop;
        low.clip = LowLoop;
        high.clip = HighLoop;
    }

    public void Press()
    {
        // Ignored while unheld, input-blocked or reloading. Otherwise it mirrors the hold into the
        // weapon and clears any queued single shot.
        if (!weapon || !weapon.Holder || weapon.Holder.BlockInputs || NewJaltanixWeaponPresentation.Reloading(weapon)) return;
        TriggerHeld = true;
        Holding(weapon) = true;
        Queued(weapon) = false;
    }

    public void Release()
    {
        TriggerHeld = false;
        if (weapon)
        {
            Holding(weapon) = false;
            Queued(weapon) = false;
        }
    }

    public void Shot(bool local)
    {
        lastShot = Time.time;
        AcceptedShots++;
        // Remote shots lift speed to at least 0.68, so another player's rotor looks spun up.
        if (!local) Speed = Mathf.Max(Speed, .68f);
    }

    private void Update()
    {
        bool local = weapon.Holder && weapon.Holder.Owner.IsLocalClient;
        // Drops the trigger when the weapon is unheld, reloading, or input-blocked for the local
        // player.
        if (!weapon.Holder || NewJaltanixWeaponPresentation.Reloading(weapon) ||
            (local && weapon.Holder.BlockInputs)) Release();
        // Remote players have no trigger state, so demand is inferred from a shot within the last
        // 0.15 s.
        bool demand = local ? TriggerHeld : Time.time - lastShot < .15f;
        float targetSpeed = demand ? 1f : 0f;
        float duration = demand ? 1.2f : .82f;
        // Linear ramp: 0 to 1 in 1.2 s under demand, and 1 to 0 in 0.82 s without.
        Speed = Mathf.MoveTowards(Speed, targetSpeed, Time.deltaTime / duration);
        if (local)
        {
            // Speed 1/3 gives 0.14 s between shots and speed 1 gives 0.04 s. Speed 2/3 maps to t =
            // 0.5, giving 0.09 s; below 1/3 it clamps at 0.14 s.
            Interval(weapon) = Mathf.Lerp(.14f, .04f, Mathf.Clamp01((Speed - 1f / 3) / (2f / 3)));
        }
        // 1500 degrees per second at full speed, wrapped to [0, 360).
        angle = Mathf.Repeat(angle + Speed * 1500f * Time.deltaTime, 360);
        PlaceRotor();
        // The running flag makes the start and stop clips play once per spin-up and spin-down.
        if (Speed > 0 && !running)
        {
            running = true;
            motor.Play();
            low.Play();
            high.Play();
            transients.PlayOneShot(StartClip, .5f);
        }
        if (Speed == 0 && running)
        {
            running = false;
            motor.Stop();
            low.Stop();
            high.Stop();
            transients.PlayOneShot(StopClip, .6f);
        }
        // Falls back to 0.5 when no AudioManager instance exists.
        float volume = audioManager ? WeaponPack.Read<float>(audioManager, "_volume") : .5f;
        motor.pitch = Mathf.Lerp(.45f, 1.6f, Speed);
        motor.volume = .16f * Speed * volume;
        float turn = (demand && Time.time - lastShot < .13f) ? 1 : 0;
        // Crossfades the low and high loops between speeds 0.6 and 1. At 0.8, upper is 0.5, so
        // within 0.13 s of a demanded shot low gets 0.1 and high 0.12 before global volume.
        float upper = Mathf.InverseLerp(.6f, 1, Speed);
        low.volume = .2f * turn * (1 - upper) * volume;
        low.pitch = Mathf.Lerp(.75f, 1.1f, Speed);
        high.volume = .24f * turn * upper * volume;
        motor.spatialBlend = low.spatialBlend = high.spatialBlend = transients.spatialBlend = local ? 0 : 1;
    }

    internal void PresentInspection(float value, bool active)
    {
        // While inspecting, the cosmetic angle follows the frame's rotor. Afterwards it eases at
        // 360 degrees per second to the nearest multiple of 60; for example, 100 settles at 120.
        cosmeticAngle = active ? value :
            Mathf.MoveTowards(cosmeticAngle, Mathf.Round(cosmeticAngle / 60) * 60, Time.deltaTime * 360);
        PlaceRotor();
    }

    private void PlaceRotor()
    {
        float total = angle + cosmeticAngle;
        Rotor.localRotation = Quaternion.AngleAxis(total, Vector3.forward);
        // Picks the barrel angle, among steps of 60 degrees, nearest 90 degrees (top). For total
        // 20, (90-20)/60 ≈ 1.17 rounds to 1, giving 80 degrees.
        float rotor = (total + Mathf.Round((90 - total) / 60) * 60) * Mathf.Deg2Rad;
        // The muzzle sits on a circle of radius 0.053, centred 0.012 up and 0.67 forward in Visual
        // space.
        Muzzle.position = Visual.TransformPoint(new Vector3(Mathf.Cos(rotor) * .053f, .012f + Mathf.Sin(rotor) * .053f, .67f));
        Muzzle.rotation = Visual.rotation;
    }

    /// <summary>
    /// Releases the trigger and zeroes speed without the stop clip, and resets running, so the next
    /// spin-up replays the start clip.
    /// </summary>
    private void OnDisable()
    {
        Release();
        Speed = 0;
        running = false;
        if (motor) motor.Stop();
        if (low) low.Stop();
        if (high) high.Stop();
        if (transients) transients.Stop();
    }
}
