using System;
namespace TORTENEX.DLC.JALTANIX.Core{
 static class JaltanixCourseRules{
 // Projects the current velocity on the map plane; the nearest sufficiently aligned marked
 // point is selected.
 internal static int Destination(float x,float z,float vx,float vz,int current,float[] xs,float[] zs){
  // Below one unit of speed the heading is unreliable, so the current destination is kept.
  double speed=Math.Sqrt(vx*vx+vz*vz);if(speed<1)return current;int next=current;double best=double.MaxValue;double ux=vx/speed,uz=vz/speed;
  // Points behind, invalid, or farther sideways than max(220, 35% of the distance ahead) are
  // skipped; lateral offset counts double in the score.
  for(int i=0;i<xs.Length;i++){double dx=xs[i]-x,dz=zs[i]-z,ahead=dx*ux+dz*uz,lateral=Math.Abs(dx*uz-dz*ux);if(double.IsNaN(ahead)||double.IsInfinity(ahead)||ahead<=0||lateral>Math.Max(220,ahead*.35))continue;double score=ahead+lateral*2;if(score<best){best=score;next=i;}}
  return next;
 }
}}
