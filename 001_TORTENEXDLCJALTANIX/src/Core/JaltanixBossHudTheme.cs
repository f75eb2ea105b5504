/*
 * Internal enum naming four boss HUD themes, Rustwater through Tempest.
 */
namespace TORTENEX.DLC.JALTANIX.Core;
internal enum JaltanixBossHudTheme { Rustwater, Frostbound, Luminous, Tempest }
