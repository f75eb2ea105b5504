/*
 * Declares an internal enum of eight zones, Wreckshore through Deep.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Island9;
internal enum TempestZone { Wreckshore, Harbor, Courtyard, Cliffs, Keep, Channel, Crown, Deep }
