using System;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
internal static class BarracudaDamageRules
{
// Full damage through 8 m, then falls steeply to a 5% floor past 55 m.
internal static double Multiplier(double metres)
{
// NaN or infinite distance gets the 5% floor.
if(double.IsNaN(metres)||double.IsInfinity(metres))return 0.05;	// a bogus origin gets the long-range floor, never the peak multiplier
if(metres<=8d)return 1d;
// Continuous at each boundary: 18 m gives 0.45, 32 m gives 0.12, 55 m gives 0.05.
if(metres<=18d)return 1d-(metres-8d)*0.055d;
if(metres<=32d)return 0.45d-(metres-18d)*(0.33d/14d);
if(metres<=55d)return 0.12d-(metres-32d)*(0.07d/23d);
return 0.05d;
}
internal static int AtDistance(int damage,double metres)
{
// Nonzero damage never drops below 1; the epsilon keeps 100 at 0.45 from flooring to 44 through
// rounding error.
return damage<=0?0:Math.Max(1,(int)Math.Floor(damage*Multiplier(metres)+1e-9));
}
}
}
