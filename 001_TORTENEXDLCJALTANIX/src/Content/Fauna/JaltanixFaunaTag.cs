/*
 * Marks a spawned fauna object with per-instance state; enabling registers it with FaunaPack and
 * stamps SpawnTime.
 */
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    public sealed class JaltanixFaunaTag:MonoBehaviour
    {
        public byte Id;
        internal bool Claimed,DropDone;
        internal float NextAttack,PhaseUntil,LastSeen,SpawnTime;
        internal int Phase;
        internal Vector3 Home;
        internal Player Target;
        internal Player CaughtBy;
        internal Vector3 StrikePoint;
        internal Creature Creature;
        /// <summary>
        /// Creature is cached only for boss ids 232 and 234, so Id must hold its value before the
        /// component is enabled.
        /// </summary>
        private void OnEnable(){if(Id==232||Id==234)Creature=GetComponent<Creature>();SpawnTime=Time.time;FaunaPack.Track(this);}
        private void OnDisable(){FaunaPack.Untrack(this);}
    }
}
