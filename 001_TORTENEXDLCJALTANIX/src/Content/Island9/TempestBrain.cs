/*
 * Byte-backed enum of twelve behaviour states, from Patrol through Dying.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Island9;
internal enum TempestBrain:byte{Patrol,Chase,Warning,Strike,Recovery,Reposition,Takeoff,Flight,Landing,ReturnWater,Stalk,Dying}
