/*
 * Turns a surface point into a texture coordinate. Project picks a plane from the normal, and
 * PixelUV places the point inside one 64-pixel cell of a 1024×256 atlas.
 */
using FishNet.Object;
using UnityEngine;

internal static class NewWeaponSurfaces {
 /// <summary>
 /// Ties favour x, then y. For example, n=(0,1,0) yields (p.z,p.x).
 /// </summary>
 internal static Vector2 Project(Vector3 p, Vector3 n){Vector3 a=new Vector3(Mathf.Abs(n.x),Mathf.Abs(n.y),Mathf.Abs(n.z));return a.x>=a.y&&a.x>=a.z?new Vector2(p.z,p.y):(a.y>=a.z?new Vector2(p.z,p.x):new Vector2(p.x,p.y));}
 /// <summary>
 /// The scale caps the largest side at 60 pixels. For size (2,1) and density 100, scale=30, so
 /// local x reaches 61.5 inside the cell.
 /// </summary>
 internal static Vector2 PixelUV(int color,int shade,Vector2 point,Vector2 min,Vector2 size,float density){float scale=Mathf.Min(density,60f/Mathf.Max(.001f,Mathf.Max(size.x,size.y)));Vector2 local=(point-min)*scale+new Vector2(1.5f,1.5f);return new Vector2((color*64f+local.x)/1024f,(shade*64f+local.y)/256f);}
}
