/*
 * Replaces the six legacy clips on the weapon's Animation with clips whose only curve holds a new
 * child transform's x at 0, so each clip does nothing but set how long its state lasts.
 */
using FishNet.Object;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

internal static class NewJaltanixAnimations
{
    internal static void Bind(Weapon weapon, float reload)
    {
        Animation animator = WeaponPack.Read<Animation>(weapon, "_anim"); GameObject clock = new GameObject("JaltanixNewAnimationClock"); clock.transform.SetParent(animator.transform,false);
        foreach (string alias in new[]{"Idle","Fire","FireLast","Reload","ReloadLast","Inspect"}) {
            // Reload clips use the given reload time, Inspect uses this ID's sequence length, Idle
            // lasts one second, and Fire and FireLast take a time chosen by ID.
            float length = alias.StartsWith("Reload") ? reload : alias == "Inspect" ? NewJaltanixInspect.Sequences[weapon.ID - 243].Seconds : alias == "Idle" ? 1f : weapon.ID == 245 ? 1.25f : weapon.ID == 244 ? .22f : weapon.ID == 246 ? .08f : .19f;
            var clip = new AnimationClip { name = "JALTANIX " + weapon.ID + " " + alias, legacy = true, wrapMode = WrapMode.Once }; clip.SetCurve("JaltanixNewAnimationClock", typeof(Transform), "localPosition.x", AnimationCurve.Linear(0,0,length,0));
            animator.RemoveClip(alias); animator.AddClip(clip, alias); if (alias == "Idle") animator.clip = clip;
        }
    }
}
