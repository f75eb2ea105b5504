/*
 * On the server, keeps a loose fragment item near a remembered resting point. Four times a second
 * it records solid island ground under the fragment when that ground lies above the water, or
 * falls back to a floor point near the DragonsCrown arena. It teleports the body back when it
 * sinks, strays from the island or drops toward the water, and otherwise caps its speed.
 */
using FishNet.Object;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9 {
  internal sealed class TempestFragment : MonoBehaviour {
    internal TempestLoot Batch; internal bool HasHome; internal Vector3 Home;
    Item item; float scan;
    internal bool Pending=>Batch && !Batch.Complete;
    void Start()=>item=GetComponent<Item>();
    void FixedUpdate() {
      if(!item || !item.IsServerInitialized || item.IsDestroying || item.SyncedHolder || item.IsInInventory || item.AttachedRod)return;
      // The scan timer limits the raycast and home checks to once per 0.25 seconds of unscaled
      // time.
      var pack=TempestPack.Instance; if(pack==null||!pack.CurrentScene||Time.unscaledTime<scan)return;
      scan=Time.unscaledTime+0.25f;
      RaycastHit hit=default;
      // Ground counts as found only when a ray cast down from 2 above hits level geometry within
      // 8, with normal y above 0.65 and at least 0.5 above the water line.
      bool found=pack.OnIsland(transform.position) && Physics.Raycast(transform.position+Vector3.up*2,Vector3.down,out hit,8,
        GameInfo.LevelLayer,QueryTriggerInteraction.Ignore) && hit.normal.y>0.65f && hit.point.y>WaterManager.WaterHeight+0.5f;
      if(found){Home=hit.point;HasHome=true;}
      if(!HasHome) {
        var arena=pack.Position("DragonsCrown");
        // Ground throws when no floor lies near the fragment, so the catch uses slot 0's arena
        // offset instead.
        try{Home=TempestLoot.Ground(transform.position,arena);HasHome=true;}
        catch{Home=TempestLoot.Ground(arena+TempestLoot.Offset(0),arena);HasHome=true;}
      }
      var body=item.Rig; if(!body)return;
      // A reset is due when the body is 0.4 below home or more than 440 from the island on x or z.
      bool replace=body.position.y<Home.y-0.4f||Mathf.Abs(body.position.x-pack.Island.position.x)>440
        ||Mathf.Abs(body.position.z-pack.Island.position.z)>440;
      // Without fresh ground this pass, falling within 1 of the water surface also triggers a
      // reset.
      if(!replace && !found && body.linearVelocity.y<0 && body.position.y<WaterManager.WaterHeight+1)replace=true;
      // When no reset is due, speeds above 4 (squared 16) are scaled down to 4 in the same
      // direction.
      if(replace) {
        item.RigidbodySync.StartSimulateLocal();
        body.position=Home+Vector3.up*1.8f; body.linearVelocity=Vector3.zero; body.angularVelocity=Vector3.zero;
      } else if(body.linearVelocity.sqrMagnitude>16) body.linearVelocity=body.linearVelocity.normalized*4;
    }
  }
}
