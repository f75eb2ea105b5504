/*
 * Lays the bones of a skinned feed belt along a fixed cubic Bézier curve each frame, pulling the
 * curve's start along with the magazine. Shot queues one link of advance, and LateUpdate eases the
 * belt toward it while reading reload and inspect state from the presentation component to hide or
 * bow the belt.
 */
using FishNet.Object;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

[DefaultExecutionOrder(-35)]
public sealed class NewJaltanixFeed : MonoBehaviour
{
    Transform[] bones; SkinnedMeshRenderer skin; Weapon weapon; bool rotary; float target, travel; NewJaltanixWeaponPresentation pose; Transform magazine; Vector3 mouth;
    void Awake() {
        // mouth holds the curve start in the magazine's local space, so later magazine motion can
        // be measured as an offset from the rest curve.
        weapon = GetComponent<Weapon>(); rotary = weapon.ID == 246; pose = GetComponent<NewJaltanixWeaponPresentation>(); Transform visual = GetComponent<JaltanixWeapon>().Visual; skin = visual.Find("FeedBelt").GetComponent<SkinnedMeshRenderer>(); bones = skin.bones; magazine = visual.Find("MagazineVisual"); mouth = magazine.InverseTransformPoint(visual.TransformPoint(Point(rotary, 0)));
    }
    public void Shot() { target += 1f; }
    static Vector3 Point(bool rotary, float t)
    {
        Vector3 a = rotary ? new Vector3(-.125f, -.106f, -.115f) : new Vector3(-.136f, -.088f, -.028f);
        Vector3 b = rotary ? new Vector3(-.235f, -.084f, -.115f) : new Vector3(-.225f, -.081f, -.028f);
        Vector3 c = rotary ? new Vector3(-.214f, .046f, -.115f) : new Vector3(-.216f, .067f, -.028f);
        Vector3 d = rotary ? new Vector3(-.076f, .039f, -.115f) : new Vector3(-.047f, .056f, -.028f);
        float s = 1 - t;
        return s * s * s * a + 3 * s * s * t * b + 3 * s * t * t * c + t * t * t * d;
    }
    void LateUpdate() {
        float p = pose.ReloadProgress;
        // With no reload (negative progress) the full belt shows; during a reload it fades out
        // between progress .23 and .32 and back in between .61 and .73.
        float vis = p < 0 ? 1 : p < .4f ? 1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.23f,.32f,p)) : Mathf.SmoothStep(0,1,Mathf.InverseLerp(.61f,.73f,p)); skin.enabled = vis>0;
        travel = Mathf.MoveTowards(travel, target, Time.deltaTime * (rotary ? 32f : 18f));
        Vector3 m = skin.transform.InverseTransformPoint(magazine.TransformPoint(mouth)) - Point(rotary,0f);
        for (int i = 0; i < bones.Length; i++)
        {
            float t = Mathf.Repeat((i + .5f + travel) / bones.Length, 1f), q = Mathf.Min(1,t+.001f), h = Mathf.Max(0,t-.001f);
            // The (1-t)^3 weight applies the full magazine offset at the belt's start and none at
            // its far end.
            bones[i].localPosition = Point(rotary,t) + m*Mathf.Pow(1-t,3);
            Vector3 tan = Point(rotary,q)-Point(rotary,h);
            bones[i].localRotation = Quaternion.Euler(0,0,Mathf.Atan2(tan.y,tan.x)*57.29578f-90);
            // While the belt is partly hidden, only bones with t below vis keep full size, each
            // ramping over 1/bones.Length; e.g. vis .5 with 20 bones scales a bone at t .475 to
            // .5.
            bones[i].localScale = Vector3.one * (vis >= 1 ? 1 : Mathf.Clamp01((vis - t) * bones.Length));
            if (pose.InspectionFeed != 0) bones[i].localPosition += new Vector3(-.009f,.007f,0)*pose.InspectionFeed*Mathf.Sin(t*Mathf.PI);
        }
        // Shifting travel by a whole multiple of the bone count leaves every t unchanged, so this
        // keeps the float small without moving the belt.
        if (travel > 1300 && Mathf.Abs(target-travel) < .001f) { travel = Mathf.Repeat(travel, bones.Length); target = travel; }
    }
}
