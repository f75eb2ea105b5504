/*
 * Steers birds on the server so they take edible items. The component is added to a bird the first
 * time it is needed and holds that bird's search and carry timers. Tick runs the per-bird routine:
 * it drops targets that have become invalid, sometimes picks an edible item within 65 units, flies
 * toward it, avoiding level geometry with a sphere cast, and after a catch carries it for 8
 * seconds before releasing it. TryHeld lets a Petrel snatch an edible item from a nearby player
 * with a 50% chance, and gives the item back if the catch fails.
 */
using UnityEngine;
using FishNet.Object;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna;

/// <summary>Timid opportunistic bird raid.</summary>
internal sealed class JaltanixBirdStealing : MonoBehaviour
{
	/// <summary>
	/// Both timers hold Time.time timestamps.
	/// </summary>
	private float nextSearch;private float carryUntil;
	internal static bool Edible(Item item)
	{if(!item||!item.IsServerInitialized||item.IsDestroying||item.IsDeinitializing||!item.IsInteractable||item.IsQuestItem||item.IgnoredBySeagulls||item.AttachedRod) return false;
		if(!item.Creature||!item.Creature.IsDead||item.Bird||item.Tool) return false;
		// Items with ids of 200 and above are edible only in the listed ranges. Items below 200
		// are edible only if they are fish.
		byte id=item.ID; return id>=200?(id>=220&&id<=227)||(id>=204&&id<=208)||id==211||id==232||id==234:item.Fish;}
	internal static bool Tick(Bird bird)
	{if(!bird||!bird.IsServerInitialized||bird.IsDestroying||bird.IsDead)return false;
		JaltanixBirdStealing duty=bird.GetComponent<JaltanixBirdStealing>(); if(!duty) duty=bird.gameObject.AddComponent<JaltanixBirdStealing>();
		// An item a player has picked up is taken back from the bird.
		if(bird.CaughtItem&&bird.CaughtItem.HasPlayerHolder){bird.CaughtItem.ReleasedByBird();bird.RemoveFood();}
		if(bird.AttackingItem&&!Edible(bird.AttackingItem)) bird.RemoveFood();
		if(!bird.CaughtItem&&!bird.AttackingItem&&Time.time>=duty.nextSearch)
		{duty.nextSearch=Time.time+Random.Range(8f,16f);
			if(Random.value<.4f)
			{Item found=ItemManager.AvailableItemForBird(bird);
				if(Edible(found)&&Vector3.Distance(found.transform.position,bird.transform.position)<65f)bird.SetAttackingFood(found);}}
		Item food=bird.AttackingItem;
		if(food){if(!Edible(food)||food.HasPlayerHolder||food.BirdHolder){bird.RemoveFood();return false;}}
		if(!food&&!bird.CaughtItem)return false;
		// With no food target, the bird heads toward a point 12 units ahead and 6 units up.
		Vector3 delta=(food?food.transform.position+Vector3.up*.2f:bird.transform.position+bird.transform.forward*12+Vector3.up*6)
			-bird.transform.position;
		float speed=food?20:16;
		Vector3 dir=delta.normalized;
		// The frame time is capped at 0.05, so a food chase moves at most 20*0.05=1 unit per
		// frame.
		float step=speed*Mathf.Min(Time.deltaTime,.05f);
		if(!Physics.SphereCast(bird.transform.position,.28f,dir,out RaycastHit hit,step+.1f,
			GameInfo.LevelLayer,QueryTriggerInteraction.Ignore))
			bird.transform.position+=dir*Mathf.Min(step,delta.magnitude);
		else bird.transform.position+=Vector3.up*step;
		if(dir.sqrMagnitude>.01f)bird.transform.rotation=Quaternion.Slerp(bird.transform.rotation,Quaternion.LookRotation(dir),Time.deltaTime*6);
		bird.SetAnimState((byte)2); bird.SetSpeed(speed);
		if(food&&delta.magnitude<1.1f)
		{bird.SetCaughtFood();
			if(bird.CaughtItem)
			{duty.carryUntil=Time.time+8;Feedback(bird,food);}}
		// After 8 seconds of carrying, the item is dropped and searching pauses for 20 seconds.
		if(bird.CaughtItem&&Time.time>=duty.carryUntil)
		{bird.CaughtItem.ReleasedByBird();bird.RemoveFood();duty.nextSearch=Time.time+20;}
		return true;
	}
	internal static void TryHeld(Bird bird,Player player)
	{if(!bird||bird.ID!=Island7.FrostboundDefinitions.Petrel||!bird.IsServerInitialized||bird.CaughtItem||!player||!player.IsServerInitialized)return;
		Item held=player.Holding.HeldItem; if(!Edible(held)||held.SyncedHolder!=player||held.BirdHolder||Vector3.Distance(bird.transform.position,player.Transform.position)>3||Random.value>=.5f)return;
		// The item is detached from the player before the catch is attempted. It is removed from
		// the inventory only if the bird actually holds it.
		held.SetSyncedHolder(null,true);held.ReconcileLocalHolderWithSyncedHolder();player.Holding.SetHeldItem(null);bird.SetAttackingFood(held);
		bird.SetCaughtFood(); if(bird.CaughtItem==held){player.Inventory.RemoveItem(held); JaltanixBirdStealing duty=bird.GetComponent<JaltanixBirdStealing>();
				if(!duty)duty=bird.gameObject.AddComponent<JaltanixBirdStealing>();duty.carryUntil=Time.time+8;Feedback(bird,held);}
		else{bird.RemoveFood();held.SetSyncedHolder(player,true);held.ReconcileLocalHolderWithSyncedHolder();player.Holding.SetHeldItem(held);}}
	private static void Feedback(Bird bird,Item fish)
	{
		AudioManager.PlayRandomClipAt("Seagull_V",1,9,bird.transform.position,false,AudioDistance.Far,.7f,.1f);
	}
}
