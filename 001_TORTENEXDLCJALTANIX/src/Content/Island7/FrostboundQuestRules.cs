/*
 * Stateless checks and updates over a progress record for a fixed chain of six quests. Migrate
 * should run on a loaded record before the others, because they read flags that only a migration
 * fills in for old saves. Available gates each quest on Unlocked and on earlier quests being done.
 * Accept combines Available, Done and Accepted before it sets any flag. Objectives needs the
 * caller to say whether the core or heart item is held.
 */
using TORTENEX.DLC.JALTANIX.Content.Island7;

namespace TORTENEX.DLC.JALTANIX.Content.Island7 {
/// <summary>Pure quest decisions on a character's progress.</summary>
internal static class FrostboundQuestRules {
	/// <summary>Upgrades older progress to the current version; returns true when anything changed.</summary>
	internal static bool Migrate(FrostboundProgress p) {
		// Version 2 and later only backfills HuntRewarded when a later step already happened, then
		// bumps the version, reporting whether either changed.
		if (p.Version >= 2) {
			bool later=p.WardenKilled||p.WardenDone||p.ResearchDone||p.CoreIdentified||p.HeartTurnedIn;
			bool changed=false;
			if(later&&!p.HuntRewarded){p.HuntRewarded=true;changed=true;}
			if(p.Version<3){p.Version=3;changed=true;}
			return changed;
		}
		// Below version 2 every derived flag is rebuilt from the legacy ones. Example: with only
		// FisherAccepted and HunterAccepted set, EiraFirstDone, EiraSecondAccepted and FisherPaid
		// become true, while HuntRewarded and the later quest flags stay false.
		p.EiraFirstAccepted=p.FisherAccepted;
		p.EiraFirstDone=p.FisherPaid||p.HunterAccepted||p.WardenKilled||p.CoreIdentified||p.WyvernUnlocked||p.HeartTurnedIn;
		p.EiraSecondAccepted=p.FisherAccepted&&p.EiraFirstDone;
		if(p.HunterAccepted||p.WardenKilled||p.CoreIdentified||p.WyvernUnlocked||p.HeartTurnedIn)p.FisherPaid=true;
		p.HuntRewarded=p.WardenKilled||p.CoreIdentified||p.WyvernUnlocked||p.HeartTurnedIn;
		p.WardenAccepted=p.WardenKilled;p.WardenDone=p.CoreIdentified||p.WyvernUnlocked||p.WyvernDefeated||p.HeartTurnedIn;
		p.ResearchAccepted=p.WardenDone;p.ResearchDone=p.WardenDone;
		p.FinalAccepted=p.WyvernUnlocked||p.HeartTurnedIn;p.StarterGranted=p.FisherAccepted;p.BloodGranted=p.HeartTurnedIn;
		// This path returns true unconditionally, so callers see a change even when no flag moved.
		p.FishMask&=31;p.Hunts&=7;p.Version=3;
		return true;
	}

	internal static bool Accepted(FrostboundProgress p,FrostboundQuest q){
		switch(q){case FrostboundQuest.FirstHole:return p.EiraFirstAccepted;case FrostboundQuest.ThickIce:return p.EiraSecondAccepted;case FrostboundQuest.BigTracks:return p.HunterAccepted;case FrostboundQuest.Warden:return p.WardenAccepted;case FrostboundQuest.ColdCore:return p.ResearchAccepted;case FrostboundQuest.Heart:return p.FinalAccepted;default:return false;}
	}
	/// <summary>
	/// ThickIce counts as done through FisherPaid and Heart through HeartTurnedIn, not through a
	/// flag of their own.
	/// </summary>
	internal static bool Done(FrostboundProgress p,FrostboundQuest q){
		switch(q){case FrostboundQuest.FirstHole:return p.EiraFirstDone;case FrostboundQuest.ThickIce:return p.FisherPaid;case FrostboundQuest.BigTracks:return p.HuntRewarded;case FrostboundQuest.Warden:return p.WardenDone;case FrostboundQuest.ColdCore:return p.ResearchDone;case FrostboundQuest.Heart:return p.HeartTurnedIn;default:return false;}
	}
	/// <summary>
	/// Nothing is available until Unlocked is set. Recovery is offered here but has no Accepted or
	/// Done state, and Accept's default branch rejects it.
	/// </summary>
	internal static bool Available(FrostboundProgress p,FrostboundQuest q){
		if(!p.Unlocked)return false;
		switch(q){
			case FrostboundQuest.FirstHole:return true;
			case FrostboundQuest.ThickIce:return p.EiraFirstDone;
			case FrostboundQuest.BigTracks:return p.FisherPaid||p.HunterAccepted;
			case FrostboundQuest.Warden:return p.HuntRewarded||p.WardenAccepted;
			case FrostboundQuest.ColdCore:return p.WardenDone&&p.WardenKilled;
			case FrostboundQuest.Heart:return p.ResearchDone;
			case FrostboundQuest.Recovery:return p.ResearchDone&&p.BloodGranted;
		}
		return false;
	}

	/// <returns>True only the first time this request is valid.</returns>
	internal static bool Accept(FrostboundProgress p,FrostboundQuest q){
		// Repeat or early requests fail here, so a true result marks the single transition into
		// the accepted state.
		if(!Available(p,q)||Done(p,q)||Accepted(p,q))return false;
		switch(q){
			// Both fishing quests also set FisherAccepted, and accepting Heart also sets
			// WyvernUnlocked as a side effect.
			case FrostboundQuest.FirstHole:p.EiraFirstAccepted=p.FisherAccepted=true;break;
			case FrostboundQuest.ThickIce:p.EiraSecondAccepted=p.FisherAccepted=true;break;
			case FrostboundQuest.BigTracks:p.HunterAccepted=true;break;
			case FrostboundQuest.Warden:p.WardenAccepted=true;break;
			case FrostboundQuest.ColdCore:p.ResearchAccepted=true;break;
			case FrostboundQuest.Heart:p.FinalAccepted=p.WyvernUnlocked=true;break;
			default:return false;
		}
		return true;
	}

	/// <summary>
	/// Bit checks: FishMask 7 meets FirstHole (3) but not ThickIce (28), and BigTracks needs all
	/// three low Hunts bits. Recovery and unknown quests give false.
	/// </summary>
	internal static bool Objectives(FrostboundProgress p,FrostboundQuest q,bool heldCore,bool heldHeart){
		switch(q){
			case FrostboundQuest.FirstHole:return (p.FishMask&3)==3;
			case FrostboundQuest.ThickIce:return (p.FishMask&28)==28;
			case FrostboundQuest.BigTracks:return (p.Hunts&7)==7;
			case FrostboundQuest.Warden:return p.WardenKilled&&heldCore;
			case FrostboundQuest.ColdCore:return p.WardenKilled&&p.WardenDone&&heldCore;
			case FrostboundQuest.Heart:return p.WyvernDefeated&&p.HeartGranted&&heldHeart;
		}
		return false;
	}

	/// <summary>
	/// Any npc value other than 203 or 204 gets the ColdCore/Heart pair, which switches once
	/// ResearchDone is set.
	/// </summary>
	internal static FrostboundQuest Current(FrostboundProgress p,byte npc){
		if(npc==203)return p.EiraFirstDone?FrostboundQuest.ThickIce:FrostboundQuest.FirstHole;
		if(npc==204)return p.HuntRewarded?FrostboundQuest.Warden:FrostboundQuest.BigTracks;
		return p.ResearchDone?FrostboundQuest.Heart:FrostboundQuest.ColdCore;
	}
}
}
