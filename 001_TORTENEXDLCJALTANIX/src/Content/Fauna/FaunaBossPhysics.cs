/*
 * Configure strips every joint from an item and gives a Fish an empty joint list; Stabilize makes
 * every body except the root kinematic and gravity-free so only the root moves.
 */
using System.Collections.Generic;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    internal static class FaunaBossPhysics
    {
        internal static void Configure(Item item)
        {
            foreach(var joint in item.GetComponentsInChildren<Joint>(true))Object.Destroy(joint);
            var fish=item.GetComponent<Fish>();
            if(fish)fish._joints=new List<HingeJoint>();
        }
        internal static void Stabilize(Rigidbody root,Rigidbody[] bodies)
        {
            foreach(var body in bodies)
                if(body&&body!=root){body.useGravity=false;if(!body.isKinematic)body.isKinematic=true;}
        }
    }
}
