/*
 * Plain value struct of six floats; unlike its neighbours, it is not a network broadcast.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Fauna;
internal struct FishLaunch{internal float X,Y,Z,Time,LeadX,LeadZ;}
