/*
 * Tracks cold-exposure stacks per player on the server and slows the local player's movement and
 * reload while stacks last. Tick first clears a player's stacks when they expire, when the player
 * is within 7 units of a "Warmth_" marker, or when the player is off the island. It then calls
 * Apply for alive players within 7 units of the cold cave. Apply adds one stack at most every 0.8
 * seconds, capped at 3, and broadcasts the count to the owning client. Clients keep the received
 * values in local fields, which the Harmony patches read through Local. Register must run first,
 * since Apply and Tick return while net is unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using static TORTENEX.DLC.JALTANIX.Content.Fauna.FaunaPack;
namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
	internal static class FrostbiteSystem
	{
		/// <summary>
		/// Next gates when the next stack may be added; Until is when the stacks lapse, in server
		/// time.
		/// </summary>
		sealed class Exposure{internal int Stacks;internal float Until,Next;}
		static readonly Dictionary<Player,Exposure> states=new();
		static NetworkManager net;
		static int localStacks;
		static float localUntil;
		internal static void Install(Harmony patch)
		{
			patch.Patch(AccessTools.Method(typeof(PlayerMovement),"UpdateMoveSpeed"),new HarmonyMethod(typeof(FrostbiteSystem),nameof(BeforeSpeed)),new HarmonyMethod(typeof(FrostbiteSystem),nameof(AfterSpeed)));
			patch.Patch(AccessTools.Method(typeof(Weapon),"Reload"),postfix:new HarmonyMethod(typeof(FrostbiteSystem),nameof(Reload)));
		}
		internal static void Register(NetworkManager manager)
		{
			net=manager;
			GenericWriter<FrostbiteState>.SetWrite((w,p)=>{w.WriteUInt8Unpacked(p.Stacks);w.WriteSingle(p.Remaining);});
			GenericReader<FrostbiteState>.SetRead(r=>new FrostbiteState{Stacks=r.ReadUInt8Unpacked(),Remaining=r.ReadSingle()});
			net.ClientManager.RegisterBroadcast<FrostbiteState>(Receive);
		}
		/// <summary>
		/// A remaining duration is sent instead of an end time, so it is added to this client's own
		/// Time.time; stacks are capped at 3 and the duration is clamped to 0–8 seconds.
		/// </summary>
		static void Receive(FrostbiteState p,Channel channel){localStacks=Math.Min(3,(int)p.Stacks);localUntil=Time.time+Mathf.Clamp(p.Remaining,0,8);}
		internal static void Apply(Player player)
		{
			FrostboundPack pack=FrostboundPack.Instance;
			if(!net||!net.IsServerStarted||!player||!pack.OnIsland(player.Transform.position))return;
			if(!states.TryGetValue(player,out var state)){state=new Exposure();states.Add(player,state);}
			// Example: a first call at t=10 gives 1 stack and sets Next to 10.8; a call at 10.5 is
			// ignored, and a call at 10.8 raises the count to 2.
			if(Time.time<state.Next)return;
			state.Next=Time.time+0.8f;
			state.Stacks=Math.Min(3,state.Stacks+1);
			state.Until=Time.time+7;
			Send(player,state.Stacks,7);
		}
		static void Send(Player player,int stacks,float remaining)
		{
			net.ServerManager.Broadcast(player.Owner,new FrostbiteState{Stacks=(byte)stacks,Remaining=remaining},true,Channel.Reliable);
			// Also sets the local fields directly when the target is the local player.
			if(player==Player.LocalPlayer){localStacks=stacks;localUntil=Time.time+remaining;}
		}
		internal static void Tick()
		{
			FrostboundPack pack=FrostboundPack.Instance;
			if(!net||!net.IsServerStarted)return;
			// Iterates over a copy so entries can be removed inside the loop.
			foreach(KeyValuePair<Player,Exposure> pair in states.ToArray())
			{
				Player player=pair.Key;
				if(!player){states.Remove(player);continue;}
				bool warm=pack.Markers.Any(k=>k.Key.StartsWith("Warmth_")&&k.Value&&Vector3.Distance(player.Transform.position,k.Value.position)<7);
				// Sending zero stacks makes the client drop its slowdown.
				if(Time.time>=pair.Value.Until||warm||!pack.OnIsland(player.Transform.position)){Send(player,0,0);states.Remove(player);}
			}
			if(pack.Island)foreach(Player player in PlayerManager.AlivePlayers)if(player&&Vector3.Distance(player.Transform.position,pack.Position("ColdCave"))<7)Apply(player);
		}
		static int Local()
		{
			return Time.time<localUntil&&Player.LocalPlayer&&FrostboundPack.Instance!=null&&FrostboundPack.Instance.OnIsland(Player.LocalPlayer.Transform.position)?localStacks:0;
		}
		/// <summary>
		/// Example: with 2 stacks, cost is 0.82, so a walk speed of 5 becomes 4.1 during
		/// UpdateMoveSpeed. AfterSpeed restores the saved values, so the reduction never
		/// accumulates between calls.
		/// </summary>
		static void BeforeSpeed(PlayerMovement __instance,out Vector2 __state)
		{
			__state=new Vector2(Read<float>(__instance,"_walkSpeed"),Read<float>(__instance,"_sprintSpeed"));
			if(!Player.LocalPlayer||__instance!=Player.LocalPlayer.Movement)return;
			float cost=1-0.09f*Local();
			Write(__instance,"_walkSpeed",__state.x*cost);
			Write(__instance,"_sprintSpeed",__state.y*cost);
		}
		static void AfterSpeed(PlayerMovement __instance,Vector2 __state){Write(__instance,"_walkSpeed",__state.x);Write(__instance,"_sprintSpeed",__state.y);}
		static void Reload(Weapon __instance)
		{
			if(!Player.LocalPlayer||__instance.SyncedHolder!=Player.LocalPlayer||Local()==0)return;
			var animation=Read<Animation>(__instance,"_anim");
			string clip=Read<string>(__instance,"_activeReloadAnimName");
			// Each stack cuts the reload clip's speed by 4%; at 3 stacks the speed becomes 0.88 of
			// its current value.
			if(animation&&!string.IsNullOrEmpty(clip)&&animation[clip]!=null)animation[clip].speed*=1-0.04f*Local();
		}
		internal static void ResetSession(){states.Clear();localStacks=0;localUntil=0;}
		internal static void Forget(Player player){states.Remove(player);}
		/// <summary>
		/// The broadcast handler is unregistered before net is cleared.
		/// </summary>
		internal static void Shutdown(){if(net)net.ClientManager.UnregisterBroadcast<FrostbiteState>(Receive);net=null;ResetSession();}
	}
}
