using System; using UnityEngine;
public static class FrostboundDisplayGeometry {
 /// <summary>
 /// Matching ignores case, and the first keyword found wins, so a name containing both "carrot" and
 /// "leech" gets the carrot colour; names with no keyword get the pale default.
 /// </summary>
 public static Color BaitTint(string name){var n=name.ToLowerInvariant();return n.Contains("hotdog")?new Color(.65f,.27f,.15f):n.Contains("carrot")?new Color(.95f,.48f,.12f):n.Contains("coconut")?new Color(.4f,.26f,.15f):n.Contains("leech")?new Color(.28f,.34f,.22f):new Color(.82f,.88f,.9f);}
 /// <summary>
 /// Scales the longest side to .52 and lays a tallest-in-y mesh on its side. Example: size
 /// (.2,1.04,.2) gives scale .5, and after the Z roll the height is .2*.5=.1, so the centre sits at
 /// .05-.3=-.25 and the bottom at -.3.
 /// </summary>
 public static void FitBait(Transform model, Mesh mesh){float baitScale=.52f/Mathf.Max(.01f,Mathf.Max(mesh.bounds.size.x,Mathf.Max(mesh.bounds.size.y,mesh.bounds.size.z)));Vector3 sz=mesh.bounds.size;Quaternion q=sz.y>sz.x&&sz.y>sz.z?Quaternion.Euler(0,0,90):Quaternion.identity;model.localRotation=q;model.localScale=Vector3.one*baitScale;model.localPosition=-(q*mesh.bounds.center)*baitScale+Vector3.up*(RotatedSize(q,sz).y*baitScale*.5f-.3f);}
 /// <summary>
 /// Position is reset first so the previous lift does not skew the measurement; the eight corners
 /// of each mesh's bounds are taken into the parent's space to find the lowest point, so
 /// body.parent must exist.
 /// </summary>
 public static float KeepAboveFloor(Transform body, MeshFilter[] meshes){body.localPosition=Vector3.zero;float low=float.PositiveInfinity;foreach(var filter in meshes){var b=filter.sharedMesh.bounds;for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2){var p=filter.transform.TransformPoint(b.center+Vector3.Scale(b.extents,new Vector3(x,y,z)));low=Mathf.Min(low,body.parent.InverseTransformPoint(p).y);}}
  // Raises the body until its lowest corner reaches .025. Example: low -.1 gives lift .125, and
  // low .05 gives 0; an empty array leaves low infinite and the lift at 0.
  float lift=Mathf.Max(0f,.025f-low);body.localPosition=Vector3.up*lift;return lift;}
 public static void CopyVisual(Transform source,Transform target,float width,bool alongWall,Transform frame=null,Renderer exclude=null){
  var box=frame?frame:source;
  // Skips filters with no mesh, no enabled renderer, the excluded renderer, or any inactive object
  // between itself and source. Placement is taken relative to box, and scale is the component-wise
  // ratio of lossy scales. The mesh and materials are shared with the source, not copied.
  foreach(var f in source.GetComponentsInChildren<MeshFilter>(true)){var r=f.GetComponent<MeshRenderer>();if(!f.sharedMesh||!r||!r.enabled||r==exclude)continue;bool live=true;for(var p=f.transform;p!=source;p=p.parent)if(!p.gameObject.activeSelf)live=false;if(!live)continue;var n=new GameObject(f.name).transform;n.SetParent(target,false);n.localPosition=box.InverseTransformPoint(f.transform.position);n.localRotation=Quaternion.Inverse(box.rotation)*f.transform.rotation;var wasScale=f.transform.lossyScale;var frameScale=box.lossyScale;n.localScale=new Vector3(wasScale.x/frameScale.x,wasScale.y/frameScale.y,wasScale.z/frameScale.z);n.gameObject.AddComponent<MeshFilter>().sharedMesh=f.sharedMesh;n.gameObject.AddComponent<MeshRenderer>().sharedMaterials=r.sharedMaterials;}
  // Skinned renderers are baked in their current pose into a new mesh; an empty bake or one with
  // non-finite bounds throws instead of producing a broken copy.
  foreach(var skin in source.GetComponentsInChildren<SkinnedMeshRenderer>(true)){if(!skin.enabled||!skin.sharedMesh||skin==exclude)continue;bool live=true;for(var p=skin.transform;p!=source;p=p.parent)if(!p.gameObject.activeSelf)live=false;if(!live)continue;var mesh=new Mesh();skin.BakeMesh(mesh,false);mesh.name=skin.sharedMesh.name+" presentation pose";if(mesh.vertexCount==0||float.IsNaN(mesh.bounds.size.sqrMagnitude)||float.IsInfinity(mesh.bounds.size.sqrMagnitude))throw new InvalidOperationException("Invalid native skinned bake: "+skin.name);var n=new GameObject(skin.name).transform;n.SetParent(target,false);n.localPosition=box.InverseTransformPoint(skin.transform.position);n.localRotation=Quaternion.Inverse(box.rotation)*skin.transform.rotation;var wasScale=skin.transform.lossyScale;var frameScale=box.lossyScale;n.localScale=new Vector3(wasScale.x/frameScale.x,wasScale.y/frameScale.y,wasScale.z/frameScale.z);n.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;n.gameObject.AddComponent<MeshRenderer>().sharedMaterials=skin.sharedMaterials;}
  // Throws when no copied renderer exists under target.
  if(target.GetComponentsInChildren<Renderer>(true).Length==0)throw new InvalidOperationException("JALTANIX shop visual has no renderers");
  // Bounds are gathered in target's own local space, so target's current transform does not affect
  // them; the first corner seeds the box so the origin is not pulled in.
  var b=new Bounds();bool first=true;foreach(var f in target.GetComponentsInChildren<MeshFilter>(true)){var raw=f.sharedMesh.bounds;for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2){var p=target.InverseTransformPoint(f.transform.TransformPoint(raw.center+Vector3.Scale(raw.extents,new Vector3(x,y,z))));if(first){b=new Bounds(p,Vector3.zero);first=false;}else b.Encapsulate(p);}}
  Quaternion q=Quaternion.Euler(0,alongWall?0:90,0);if(frame)q*=Quaternion.AngleAxis(90,Vector3.forward);
  // Longest side becomes width, and the rotated height puts the bottom at -.3 below the centre
  // offset.
  float scale=width/Mathf.Max(.01f,Mathf.Max(b.size.x,Mathf.Max(b.size.y,b.size.z)));target.localRotation=q;target.localScale=Vector3.one*scale;target.localPosition=-(q*b.center)*scale+Vector3.up*(RotatedSize(q,b.size).y*scale*.5f-.3f);}
 /// <summary>
 /// The longest axis is turned onto x, then the larger of the other two is pitched upright.
 /// Example: size (1,.2,2) turns to (2,.2,1) and then to (2,1,.2).
 /// </summary>
 public static void Fit(Transform model, Mesh mesh, float width, bool alongWall=false){Vector3 sz=mesh.bounds.size;Quaternion q=Quaternion.identity;if(sz.z>sz.x&&sz.z>sz.y)q=Quaternion.Euler(0,90,0);else if(sz.y>sz.x&&sz.y>sz.z)q=Quaternion.Euler(0,0,90);Vector3 upright=RotatedSize(q,sz);if(upright.y<upright.z)q=Quaternion.Euler(-90,0,0)*q;if(alongWall)q=Quaternion.Euler(0,90,0)*q;float scale=width/Mathf.Max(.01f,Mathf.Max(sz.x,Mathf.Max(sz.y,sz.z)));model.localRotation=q;model.localScale=Vector3.one*scale;model.localPosition=-(q*mesh.bounds.center)*scale+Vector3.up*(RotatedSize(q,sz).y*scale*.5f-.3f);}
 /// <summary>
 /// Sums the absolute components of each rotated edge, which for quarter turns just permutes the
 /// axes: Euler(0,0,90) turns (2,1,1) into (1,2,1).
 /// </summary>
 static Vector3 RotatedSize(Quaternion q,Vector3 size){var x=q*new Vector3(size.x,0,0);var y=q*new Vector3(0,size.y,0);var z=q*new Vector3(0,0,size.z);return new Vector3(Mathf.Abs(x.x)+Mathf.Abs(y.x)+Mathf.Abs(z.x),Mathf.Abs(x.y)+Mathf.Abs(y.y)+Mathf.Abs(z.y),Mathf.Abs(x.z)+Mathf.Abs(y.z)+Mathf.Abs(z.z));}
 /// <summary>
 /// Hides the existing renderer and rebuilds the item from primitives under a foam holder, choosing
 /// the shape by the first keyword matched in the lowercased name; names matching none get a muzzle
 /// brake, or a taller body when "suppress" appears.
 /// </summary>
 public static void Workshop(Transform merchandise,Material material,string name){var old=merchandise.GetComponent<Renderer>();if(old)old.enabled=false;merchandise.localPosition=Vector3.down*.14f;merchandise.localRotation=Quaternion.identity;merchandise.localScale=Vector3.one;var n=name.ToLowerInvariant();Part(merchandise,material,"Foam holder",new Vector3(0,-.16f,0),new Vector3(.72f,.1f,.55f),false);
 // Ribs sit at z -.16, -.01 and .14.
 if(n.Contains("mag")){Part(merchandise,material,"Magazine",Vector3.zero,new Vector3(.28f,.12f,.48f),false).localRotation=Quaternion.Euler(0,-12,0);for(int i=0;i<3;i++)Part(merchandise,material,"Magazine rib",new Vector3(0,.07f,-.16f+i*.15f),new Vector3(.3f,.025f,.03f),false);}
 else if(n.Contains("ammo")){for(int i=0;i<4;i++)Part(merchandise,material,"Cartridge",new Vector3((i-1.5f)*.14f,.02f,0),new Vector3(.09f,.16f,.09f),true);}
 else if(n.Contains("sharp")){Part(merchandise,material,"Whetstone",Vector3.zero,new Vector3(.5f,.13f,.26f),false);Part(merchandise,material,"Honing handle",new Vector3(.1f,.11f,0),new Vector3(.6f,.05f,.06f),false);}
 else if(n.Contains("scope")||n.Contains("sight")||n.Contains("laser")||n.Contains("dot")){Part(merchandise,material,"Optic body",new Vector3(0,.05f,0),new Vector3(.16f,.26f,.16f),true).localRotation=Quaternion.Euler(90,0,0);foreach(int s in new[]{-1,1})Part(merchandise,material,"Optic mount",new Vector3(0,-.02f,s*.14f),new Vector3(.26f,.18f,.09f),false);}
 else{Part(merchandise,material,n.Contains("suppress")?"Suppressor":"Muzzle brake",Vector3.zero,new Vector3(.17f,n.Contains("suppress")?.28f:.16f,.17f),true).localRotation=Quaternion.Euler(90,0,0);for(int i=0;i<3;i++)Part(merchandise,material,"Machined ring",new Vector3(0,0,-.17f+i*.17f),new Vector3(.19f,.025f,.19f),true).localRotation=Quaternion.Euler(90,0,0);}}
 /// <summary>
 /// The collider is disabled before Destroy because Destroy only takes effect at the end of the
 /// frame.
 /// </summary>
 static Transform Part(Transform parent,Material mat,string name,Vector3 p,Vector3 size,bool cylinder){var o=GameObject.CreatePrimitive(cylinder?PrimitiveType.Cylinder:PrimitiveType.Cube);o.name=name;o.transform.SetParent(parent,false);o.transform.localPosition=p;o.transform.localScale=size;o.GetComponent<Renderer>().sharedMaterial=mat;var c=o.GetComponent<Collider>();c.enabled=false;UnityEngine.Object.Destroy(c);return o.transform;}
}
