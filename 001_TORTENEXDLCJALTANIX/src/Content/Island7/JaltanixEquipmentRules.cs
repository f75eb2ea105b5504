/*
 * Holds one player's saved equipment state and the pure rules for backpack capacity, prices and
 * armor durability. Normalize is the step the armor rules call first: it clamps values, migrates
 * version-1 saves once and removes armor that has no durability left.
 */
using System;
using Newtonsoft.Json;

namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
    [Serializable]
    public sealed class JaltanixEquipmentState
    {
        public int ArmorTier=1;
        public bool BackpackOwned;
        public int BackpackLevel;
        public bool HasBodyArmor;
        public int CurrentArmor;
        public int ArmorMax;
        public float ArmorWearRemainder;
        public int Version=1;
        /// <summary>
        /// JsonIgnore keeps the derived capacity out of saves; it is 0 without a backpack.
        /// </summary>
        [JsonIgnore] public int Capacity{get{return BackpackOwned?JaltanixEquipmentRules.BackpackCapacity(BackpackLevel):0;}}
        public void Normalize()
        {
            BackpackLevel=BackpackOwned?Math.Max(0,Math.Min(JaltanixEquipmentRules.LastBackpackLevel,BackpackLevel)):0;
            ArmorTier=Math.Max(1,Math.Min(3,ArmorTier));
            int expectedMax=JaltanixEquipmentRules.ArmorMaxForTier(ArmorTier);
            // Version-1 saves are rescaled once from their stored maximum to the tier's maximum,
            // minus any fractional wear: old max 1000, current 500 and remainder 0.25 give
            // floor(0.49975*1500) = 749 at tier 1.
            if(Version<2)
            {
                double remainder=float.IsNaN(ArmorWearRemainder)?0:Math.Max(0,Math.Min(.999f,ArmorWearRemainder));
                CurrentArmor=HasBodyArmor?JaltanixEquipmentRules.ScaleCondition(CurrentArmor-remainder,ArmorMax,expectedMax):0;
                Version=2;
            }
            ArmorMax=expectedMax;
            CurrentArmor=Math.Max(0,Math.Min(ArmorMax,CurrentArmor));
            ArmorWearRemainder=0;
            // Equipped armor always has durability above zero, which is the same rule
            // ValidArmorSnapshot checks.
            if(!HasBodyArmor||CurrentArmor==0){HasBodyArmor=false;CurrentArmor=0;}
        }
    }

    internal static class JaltanixEquipmentRules
    {
        internal const int FirstBackpackIsland=6;
        internal const int BaseBackpackPrice=350000;
        internal const int ArmorPrice=300000;
        internal const int LastBackpackLevel=12;
        internal const int NativeSlots=9;
        internal const int GridSlots=27;
        /// <summary>
        /// Island 6 allows level 0, island 7 level 4, island 8 level 8 and island 9 or later level
        /// 12; earlier islands return -1.
        /// </summary>
        internal static int MaxLevel(int island){return island>=FirstBackpackIsland?Math.Min(LastBackpackLevel,(island-FirstBackpackIsland)*4):-1;}
        /// <summary>
        /// Level 0 gives 4 slots and each level adds 2; level 12 would give 28 and is capped at 27.
        /// </summary>
        internal static int BackpackCapacity(int level){return Math.Min(GridSlots,4+Math.Max(0,Math.Min(LastBackpackLevel,level))*2);}
        /// <summary>
        /// Indexed by the current level, giving the price to go from level n to n+1.
        /// </summary>
        private static readonly int[] BackpackPrices={250000,375000,600000,900000,1400000,2000000,2800000,3800000,5200000,6800000,8800000,5500000};
        internal static int UpgradePrice(int level){if(level<0||level>=BackpackPrices.Length)throw new ArgumentOutOfRangeException("level");return BackpackPrices[level];}
        internal static int ArmorMaxForTier(int tier){switch(tier){case 1:return 1500;case 2:return 3000;case 3:return 5000;default:throw new ArgumentOutOfRangeException("tier");}}
        internal static int AbsorptionPercent(int tier){switch(tier){case 1:return 75;case 2:return 90;case 3:return 95;default:throw new ArgumentOutOfRangeException("tier");}}
        /// <summary>
        /// Keeps the same fraction of durability: 750 of 1500 moved to a maximum of 5000 becomes
        /// 2500. A non-positive old maximum yields 0.
        /// </summary>
        internal static int ScaleCondition(double remaining,int oldMax,int newMax)
        {
            return oldMax>0?(int)Math.Floor(Math.Max(0,Math.Min(1,remaining/oldMax))*newMax):0;
        }
        internal static bool ValidArmorSnapshot(int tier,int current,int maximum,bool equipped)
        {
            return tier>=1&&tier<=3&&maximum==ArmorMaxForTier(tier)&&current>=0&&current<=maximum&&equipped==(current>0);
        }
        internal static bool EquipPurchasedArmor(JaltanixEquipmentState state)
        {
            if(state==null)return false;
            state.Normalize();if(state.HasBodyArmor)return false;
            state.CurrentArmor=state.ArmorMax;state.HasBodyArmor=true;return true;
        }
        internal static bool UpgradeArmor(JaltanixEquipmentState state,int tier)
        {
            if(state==null||tier<1||tier>3)return false;
            state.Normalize();if(!state.HasBodyArmor||tier<=state.ArmorTier)return false;
            int maximum=ArmorMaxForTier(tier);
            state.CurrentArmor=ScaleCondition(state.CurrentArmor,state.ArmorMax,maximum);
            state.ArmorMax=maximum;state.ArmorTier=tier;return true;
        }
        internal static int Absorb(JaltanixEquipmentState state,int damage)
        {
            if(damage<=0||state==null||!state.HasBodyArmor)return damage;
            // The long multiply keeps large damage from overflowing. At tier 2, 100 damage absorbs
            // 90; with only 50 armor left, 50 is taken, the vest breaks and 50 passes through.
            state.Normalize();int absorbed=(int)((long)damage*AbsorptionPercent(state.ArmorTier)/100);
            int applied=Math.Min(state.CurrentArmor,absorbed);state.CurrentArmor-=applied;
            if(state.CurrentArmor<=0){state.CurrentArmor=0;state.HasBodyArmor=false;}
            return damage-applied;
        }
    }
}
