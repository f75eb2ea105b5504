using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna;

/// <summary>Tiny marker for a boss bait attempt; cleared once it reaches the surface.</summary>
public sealed class JaltanixBossBaitAttempt:MonoBehaviour
{
	internal float Surface;
	internal bool Spawned;
	internal string Reason;
	/// <summary>
	/// The marker is cleared when the object reaches the Surface height, or when it is disabled.
	/// </summary>
	private void Update(){if(transform.position.y>=Surface){Spawned=false;Reason=null;}}
	private void OnDisable(){Spawned=false;Reason=null;}
}
