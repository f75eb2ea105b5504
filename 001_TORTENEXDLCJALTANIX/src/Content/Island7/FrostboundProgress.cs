/*
 * Plain serializable record of frost quest flags and counters, which the quest rules read and
 * update in place, and which older saves bring up to date through its Version field.
 */
using System;

namespace TORTENEX.DLC.JALTANIX.Content.Island7 {
	/// <summary>Character-level frost quest state.</summary>
	[Serializable]
	public sealed class FrostboundProgress {
		/// <summary>
		/// New instances start at 3, the version that Migrate treats as current.
		/// </summary>
		public int Version = 3;
		/// <summary>
		/// Bit set of caught fish: bits 0–1 count for FirstHole and bits 2–4 for ThickIce, and
		/// migrating a version 0 or 1 record trims it to those five bits.
		/// </summary>
		public int FishMask;
		public int Hunts;
		public bool Unlocked;
		public bool FisherAccepted;
		public bool FisherPaid;
		public bool HunterAccepted;
		public bool WardenKilled;
		public bool CoreGranted;
		public bool CoreIdentified;
		public bool WyvernUnlocked;
		public bool WyvernDefeated;
		public bool HeartGranted;
		public bool HeartTurnedIn;
		public bool ChartGranted;
		public bool EiraFirstAccepted;
		public bool EiraFirstDone;
		public bool EiraSecondAccepted;
		public bool HuntRewarded;
		public bool WardenAccepted;
		public bool WardenDone;
		public bool ResearchAccepted;
		public bool ResearchDone;
		public bool FinalAccepted;
		public bool BloodGranted;
		public bool StarterGranted;
		public int BloodRecoveries;
		public int Greeted;
		public bool IceCoreAcquired;
		public bool WardenRitualActivated;
		public bool WyvernRitualActivated;
	}
}
