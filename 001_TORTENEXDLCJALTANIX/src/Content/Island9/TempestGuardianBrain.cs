using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Island9 { internal abstract class TempestGuardianBrain:MonoBehaviour{internal TempestActor Actor;internal abstract void Tick();} }
