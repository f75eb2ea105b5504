/*
 * Turns a creature whose hp is no longer positive into a floating, pickable corpse. Each physics
 * step re-enables pickup, and on the server it slows the body, freezes child rigidbodies, eases
 * the root toward a floor or water height and destroys a never-held corpse after a delay. Start
 * caches the creature, rig, child bodies and pickup collider once.
 */
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    internal sealed class FaunaBossCorpse:MonoBehaviour
    {
        private Creature creature;private Rigidbody rig;private Rigidbody[] bodies;private Collider pickup;
        private float died=-1f;
        internal static void Configure(Item item)
        {
            if(!item.GetComponent<FaunaBossCorpse>())item.gameObject.AddComponent<FaunaBossCorpse>();
        }
        private void Start(){creature=GetComponent<Creature>();if(!creature)return;rig=creature.Rig;bodies=GetComponentsInChildren<Rigidbody>(true);pickup=FaunaPack.Read<Collider>(creature,"_pickUpCollider");}
        private void FixedUpdate()
        {
            if(!creature||!rig||creature.IsDestroying||creature._hp.Value>0)return;
            FaunaPack.Write(creature,"_canPickUp",true);
            if(creature.Holder||creature.IsInInventory)return;
            if(pickup){pickup.enabled=true;var layer=LayerMask.NameToLayer("Item");if(layer>=0)pickup.gameObject.layer=layer;}
            if(!creature.IsServerInitialized)return;
            if(died<0f)
            {
                // Runs once, at the first server step after death: horizontal speed keeps 15% and
                // upward speed is dropped, so (10, 4, 0) becomes (1.5, 0, 0).
                died=Time.time;rig.linearVelocity=new Vector3(rig.linearVelocity.x*.15f,Mathf.Min(0f,rig.linearVelocity.y),rig.linearVelocity.z*.15f);
            }
            if(!creature.RigidbodySync.IsSimulatedLocal)creature.RigidbodySync.StartSimulateLocal(default,default);
            if(rig.isKinematic)return;
            FaunaBossPhysics.Stabilize(rig,bodies);
            var water=WaterManager.WaterHeight;RaycastHit hit;
            // Target is 1.1 above ground hit within 35 units below a point 8 up, unless that
            // ground lies over 3 below water, then 2 below water; lift is -1.4 per unit above
            // target, capped at -3, so 5 units above gives -3.
            float floor=Physics.Raycast(rig.position+Vector3.up*8f,Vector3.down,out hit,35f,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)&&hit.point.y>water-3f?hit.point.y+1.1f:water-2f,lift=rig.position.y>floor?Mathf.Max(-3f,-(rig.position.y-floor)*1.4f):0f;
            rig.useGravity=false;rig.linearDamping=0f;rig.angularVelocity=Vector3.zero;rig.linearVelocity=Vector3.MoveTowards(rig.linearVelocity,new Vector3(0f,lift,0f),60f*Time.fixedDeltaTime);
            // Id 232 is the SharkSaw entry in FaunaDefinition.All; its corpse goes after 20
            // seconds, others after 1200.
            if(!creature.HasBeenHeld && Time.time-died>(creature.ID == 232 ? 20 : 1200))creature.DestroyItem(0,255);
        }
    }
}
