/*
 * Declares an internal enum with four fish archetype values.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Fauna;
internal enum FishArchetype{Pack,Fast,Ambush,Heavy}
