/*
 * Rewrites the first UV channel of a weapon part so each triangle samples a region of a 2048-pixel
 * paint sheet chosen by its orientation in the root's space. Each routine moves vertices from the
 * part's space into the root's space and walks the triangles of submesh 0. It picks each
 * triangle's dominant normal axis, with ties going to x and then y, and projects the corners onto
 * a side, top/bottom or small quiet patch. The array is written back with mesh.uv at the end.
 */
using System;
using UnityEngine;
using HarmonyLib;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons { internal static class JaltanixSkinSurfaceUV { const float Size=2048f,PaintScale=.86621094f,ZMin=-.228f,ZMax=.194f,YMax=.064f,SideScale=4300f; static float Clamp(float value,float min,float max)=>Math.Max(min,Math.Min(max,value)); static Vector2 Side(Vector3 p,bool positive)=>new Vector2(110f+(positive?ZMax-p.z:p.z-ZMin)*SideScale,32f+(YMax-p.y)*SideScale+(positive?0:1024)); static Vector2 End(Vector3 p)=>new Vector2(Clamp(16f+(p.x-.00694649f+.05f)/.1f*48f,19f,61f),Clamp(944f+(YMax-p.y)/.23f*64f,947f,1005f));

 sealed class RemainingLayout { internal readonly float SideZ,SideY,SideScale,Edge0,Edge1,EdgeScale; internal readonly Vector3 QuietCentre,QuietExtent; internal RemainingLayout(float z,float y,float s,float e0,float e1,float es,Vector3 q,Vector3 extent){SideZ=z;SideY=y;SideScale=s;Edge0=e0;Edge1=e1;EdgeScale=es;QuietCentre=q;QuietExtent=extent;} }
 /// <summary>
 /// Only ids 240, 243, 244, 245 and 246 have a layout, and any other id throws.
 /// </summary>
 static RemainingLayout Remaining(byte id){ switch(id){
 case 240: return new RemainingLayout(-.161f,-.0445f,2873.9004f,-.161f,0f,2275.66f,new Vector3(.0155f,-.0445f,-.12586164f),new Vector3(.105f,.205f,.7522767f));
 case 243: return new RemainingLayout(-.028626064f,-.03399999f,2355.0557f,-.03125f,0f,1853.1343f,new Vector3(.015499998f,-.03399999f,.0865f),new Vector3(.12699999f,.27999997f,1.073f));
 case 244: return new RemainingLayout(-.020926341f,-.053040914f,1806.7313f,-.023999989f,-.049750008f,791.01117f,new Vector3(-.032f,-.057000004f,.08900002f),new Vector3(.25800002f,.40200004f,1.138f));
 case 245: return new RemainingLayout(-.079f,-.01676595f,1932.9388f,-.079f,-8e-09f,1530.572f,new Vector3(0f,-.06059855f,.287f),new Vector3(.34125876f,.3811971f,1.746f));
 case 246: return new RemainingLayout(-.0735f,-.07762383f,2120.7107f,-.032994684f,-.0735f,1382.5996f,new Vector3(-.008999993f,-.0815f,-.0765f),new Vector3(.354f,.451f,.485f));
 default: throw new ArgumentOutOfRangeException("id"); } }

 /// <summary>
 /// Sends a triangle to the quiet patch. Bolt, Trigger, Bipod-prefixed parts and class 2 always go
 /// there. Apart from id 240's MagazineVisual, parts not named Body never do. Body triangles face
 /// per-id box rules and a centroid-depth limit: with id 243, corners averaging z = 0.45 exceed 0.4
 /// and go quiet. Ids with no listed limit get float.MaxValue and never pass that test.
 /// </summary>
 static bool RemainingQuiet(byte id,string name,int cls,Vector3 a,Vector3 b,Vector3 c){ if(name=="Bolt"||name=="Trigger"||name.StartsWith("Bipod")||cls==2)return true; if(id==240&&name=="MagazineVisual")return true; if(name!="Body")return false; float x=Math.Min(a.x,Math.Min(b.x,c.x)),y=Math.Min(a.y,Math.Min(b.y,c.y)),z=Math.Min(a.z,Math.Min(b.z,c.z)),yh=Math.Max(a.y,Math.Max(b.y,c.y)),zh=Math.Max(a.z,Math.Max(b.z,c.z)),xh=Math.Max(Math.Abs(a.x),Math.Max(Math.Abs(b.x),Math.Abs(c.x)));if(id==246&&x>.06f&&zh<.04f&&yh<.092f)return true;if(id==244&&z>.13f&&y>0f&&xh<.05f)return true;float min=id==245||id==244?.43f:id==243?.4f:id==240?.18f:float.MaxValue;if((a.z+b.z+c.z)/3f>min)return true;if(id==240&&zh-z>.29f&&xh<=.0201f&&z>-.068f)return true;if(id==243&&zh-z>.45f&&xh<.013f&&z>.1f)return true;if(id==245&&zh-z>1f&&xh<.03f&&z>.09f)return true;return id==245&&zh<-.49f&&y<-.03f&&xh<.012f; }
 /// <summary>
 /// Triangles are flat (near-zero area, z-dominant or quiet), top (y-dominant) or side
 /// (x-dominant). Sides invert the x-normal test, and the positive face gets sign -1 and row 0
 /// while the other gets row 1024. Id 246 uses its own anchors. The row is added unscaled: q =
 /// (1024, 392) in row 0 gives u = 1024·0.8662/2048 ≈ 0.433 and v = 1 − 392·0.8662/2048 ≈ 0.834. A
 /// shared corner keeps the last triangle's value.
 /// </summary>
 internal static void ApplyRemaining(Mesh mesh,Mesh original,Transform part,Transform root,byte id){ var layout=Remaining(id);bool reverse=id==246;var v=mesh.vertices;var uv=mesh.uv;var rootPoints=new Vector3[v.Length];for(int i=0;i<v.Length;i++)rootPoints[i]=root.InverseTransformPoint(part.TransformPoint(v[i]));var tris=original.triangles;var classes=original.uv3;var local=mesh.GetTriangles(0);for(int t=0;t<local.Length;t+=3){Vector3 a=rootPoints[local[t]],b=rootPoints[local[t+1]],c=rootPoints[local[t+2]];Vector3 n=Vector3.Cross(b-a,c-a),n1=n/Math.Max(n.magnitude,1e-20f);float max=Math.Max(Math.Abs(n1.x),Math.Max(Math.Abs(n1.y),Math.Abs(n1.z)));int major=Math.Abs(n1.x)>=max-1e-04f?0:Math.Abs(n1.y)>=max-1e-04f?1:2;int cls=(int)classes[tris[local[t]]].x;bool flat=n.magnitude<1e-14f||major==2||RemainingQuiet(id,part.name,cls,a,b,c);bool top=!flat&&major==1;bool positive=top?n1.y>=0f:n1.x>=(flat?-1e-05f:0f);if(!flat&&!top)positive=!positive;float sign=positive?-1:1;float row=positive?0:1024;for(int j=0;j<3;j++){int idx=local[t+j];Vector3 p=rootPoints[idx];Vector2 q;if(flat){float x=major==2?p.x:p.z,y=major==1?p.x:p.y,cx=major==2?layout.QuietCentre.x:layout.QuietCentre.z,cy=major==1?layout.QuietCentre.x:layout.QuietCentre.y,ex=major==2?layout.QuietExtent.x:layout.QuietExtent.z,ey=major==1?layout.QuietExtent.x:layout.QuietExtent.y;float tx=reverse?(positive?250:1798):1856,ty=reverse?920:896,ls=reverse?80:112;q=new Vector2(tx+(x-cx)/ex*ls,ty+(y-cy)/ey*ls);}else if(top){if(reverse)q=new Vector2((positive?250:1798)+(p.x-layout.Edge0)*layout.EdgeScale,432-(p.z-layout.Edge1)*layout.EdgeScale);else q=new Vector2(820+(p.z-layout.Edge0)*sign*layout.EdgeScale,876+(p.x-layout.Edge1)*layout.EdgeScale);}else q=new Vector2((reverse?(positive?1254:794):1024)+(p.z-layout.SideZ)*sign*layout.SideScale,(reverse?506:392)-(p.y-layout.SideY)*layout.SideScale);uv[idx]=new Vector2(q.x*PaintScale/Size,1f-(row+q.y*PaintScale)/Size);}}mesh.uv=uv; }
 internal static void ApplyKalash(Mesh mesh,Mesh original,Transform part,Transform root){
 // Quiet triangles (Bolt, class 2, z-dominant, centroid past z = 0.365, or a long narrow Body
 // strip above z = 0.1) land in a clamped 40-pixel box. Here the row comes from q.y and only the
 // remainder is scaled: q.y = 1096 gives row 1024 and v ≈ 1 − (1024 + 72·0.8662)/2048 ≈ 0.470. A
 // zero-area triangle normalises to a zero normal and counts as x-dominant.
 var v=mesh.vertices;var uv=mesh.uv;var rootPoints=new Vector3[v.Length];for(int i=0;i<v.Length;i++)rootPoints[i]=root.InverseTransformPoint(part.TransformPoint(v[i]));var tris=original.triangles;var classes=original.uv3;var local=mesh.GetTriangles(0);for(int t=0;t<local.Length;t+=3){Vector3 a=rootPoints[local[t]],b=rootPoints[local[t+1]],c=rootPoints[local[t+2]];Vector3 n=Vector3.Cross(b-a,c-a).normalized;float max=Math.Max(Math.Abs(n.x),Math.Max(Math.Abs(n.y),Math.Abs(n.z)));int major=Math.Abs(n.x)>=max-1e-05f?0:Math.Abs(n.y)>=max-1e-05f?1:2;bool topJoin=part.name=="Body"&&Math.Max(a.z,Math.Max(b.z,c.z))-Math.Min(a.z,Math.Min(b.z,c.z))>.19f&&Math.Max(Math.Abs(a.x),Math.Max(Math.Abs(b.x),Math.Abs(c.x)))<.022f&&Math.Min(a.z,Math.Min(b.z,c.z))>.1f;bool quiet=part.name=="Bolt"||(int)classes[tris[local[t]]].x==2||topJoin||(a.z+b.z+c.z)/3f>.365f||major==2;Vector2 q;float row;for(int j=0;j<3;j++){Vector3 p=rootPoints[local[t+j]];if(quiet){q=new Vector2(Clamp(26f+(p.x+.08f)/.16f*32f,22f,62f),Clamp(968f+(.08f-p.y)/.36f*32f,964f,1004f));}else if(major==0){q=new Vector2(n.x<0f?240f+(.365f-p.z)*2100f:88.1f+(p.z+.454f)*2100f,32f+(.08f-p.y)*2100f+(n.x<0f?0:1024));}else{float centre=n.y>0f?40:1868,top=n.y>0f?72:1096;q=new Vector2(Clamp(centre+(p.x+.06f)/.12f*140f,centre+3f,centre+137f),Clamp(top+(.365f-p.z)/.819f*850f,top+3f,top+847f));}row=q.y>=1024?1024:0;uv[local[t+j]]=new Vector2(q.x*PaintScale/Size,1f-(row+(q.y-row)*PaintScale)/Size);}}mesh.uv=uv;}
 /// <summary>
 /// Uses the part's root-space bounding box for the cylinder unwrap, and fixed constants otherwise.
 /// </summary>
 internal static void Apply(Mesh mesh,Transform part,Transform root)
 {
  var v=mesh.vertices; var uv=mesh.uv; var rootPoints=new Vector3[v.Length]; var min=new Vector3(float.MaxValue,float.MaxValue,float.MaxValue); var max=new Vector3(float.MinValue,float.MinValue,float.MinValue);
  for(int i=0;i<v.Length;i++){rootPoints[i]=root.InverseTransformPoint(part.TransformPoint(v[i]));var p=rootPoints[i];min=new Vector3(Math.Min(min.x,p.x),Math.Min(min.y,p.y),Math.Min(min.z,p.z));max=new Vector3(Math.Max(max.x,p.x),Math.Max(max.y,p.y),Math.Max(max.z,p.z));} var ctr=(min+max)*.5f; var local=mesh.GetTriangles(0);
  for(int t=0;t<local.Length;t+=3)
  {
   Vector3 a=rootPoints[local[t]],b=rootPoints[local[t+1]],c=rootPoints[local[t+2]];
   Vector3 ex=b-a,ey=c-a;
   Vector3 n=Vector3.Cross(ex,ey).normalized;
   float major=Math.Max(Math.Abs(n.x),Math.Max(Math.Abs(n.y),Math.Abs(n.z)));
   int axis=Math.Abs(n.x)>=major-1e-05f?0:Math.Abs(n.y)>=major-1e-05f?1:2;
   bool cylinder=part.name=="Cylinder";
   // Only the curved wall of a part named Cylinder is unwrapped by angle, and its near-z-facing
   // caps fall through to End.
   bool arc=cylinder&&Mathf.Abs(n.z)<.7f;
   double[] angles=new double[3];
   if(arc)
   {
    for(int j=0;j<3;j++)
    {
     Vector3 p=rootPoints[local[t+j]];
     angles[j]=(Math.Atan2(p.y-ctr.y,p.x-ctr.x)+Math.PI/2+Math.PI*2)%(Math.PI*2);
    }
    double mn=Math.Min(angles[0],Math.Min(angles[1],angles[2]));
    // A triangle crossing the wrap seam would otherwise stretch across the strip, so its small
    // angles are raised by 2π. For example, 6.2 and 0.1 become 6.2 and 6.38.
    if(Math.Max(angles[0],Math.Max(angles[1],angles[2]))-mn>Math.PI)
     for(int j=0;j<3;j++)
      if(angles[j]<Math.PI)angles[j]+=Math.PI*2;
   }
   for(int j=0;j<3;j++)
   {
    int idx=local[t+j];
    Vector3 p=rootPoints[idx];
    Vector2 q;
    // Arc corners map angle to 1300 pixels from x = 70, clamped at the seam, and z to 240 pixels
    // from y = 740. Side measures faces with n.x < 0 from ZMax and the rest from ZMin in the lower
    // row, so its 0.422 z range spans about 1815 pixels. Y faces scale that range to 900 pixels.
    if(arc)
 q=new Vector2(70f+(float)Math.Min(angles[j]/(Math.PI*2),1)*1300f,740f+(max.z-p.z)/(max.z-min.z)*240f);
    else if(!cylinder&&axis==0){q=Side(p,n.x<0f);}
    else if(!cylinder&&axis==1){float centre=n.y>0f?70:1100,top=n.y>0f?480:1504;q=new Vector2(centre+(ZMax-p.z)/.422f*900f,Clamp(top+(p.x-.00694649f+.027f)/.054f*120f,top+3f,top+117f));}
    else q=End(p);
    // Lower-row values are split so that only their offset within the row is scaled before V is
    // flipped.
    float row=q.y>=1024?1024:0;
    uv[idx]=new Vector2(q.x*PaintScale/Size,1f-(row+(q.y-row)*PaintScale)/Size);
   }
  }
  mesh.uv=uv;
 }
} }
