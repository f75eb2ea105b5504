/*
 * Declares an internal enum of three fishing zones, Coast through Abyss.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Island8;
internal enum LuminousFishingZone { Coast, Research, Abyss }
