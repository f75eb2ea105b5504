/*
 * Replaces the look of fauna items at runtime. Fish swaps in a bundled mesh. Token builds a mesh
 * from RustwaterBaitModels and, for some ids, a generated texture from BaitTexture; it either adds
 * a separate child renderer and box collider or rewrites the item's existing mesh filters,
 * renderers and colliders. Saw attaches a generated serrated mesh as a child object. The new mesh
 * and related state are stored on the item through FaunaPack.Write under named fields such as
 * "_mesh".
 */
using System.Collections.Generic;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna;
internal static class FaunaVisuals
{
	internal static void Fish(Item item, byte id, Material material, Mesh mesh)
	{
		// Unity's implicit bool check treats both null and destroyed meshes as missing, so either
		// case throws here.
		if (!mesh) throw new System.InvalidOperationException("Missing bundled fish mesh " + id);
		material.SetColor("_Tint", Color.white);
		foreach (MeshFilter mf in item.GetComponentsInChildren<MeshFilter>(true)) mf.sharedMesh = mesh;
		// The local bounds are copied from the new mesh so that culling of the skinned renderer
		// matches the swapped geometry.
		foreach (SkinnedMeshRenderer sm in item.GetComponentsInChildren<SkinnedMeshRenderer>(true)) { sm.sharedMesh = mesh; sm.localBounds = mesh.bounds; }
		FaunaPack.Write(item,"_mesh",mesh);
	}
	private static Mesh Tube(Vector3[] path,float radius,bool closed)
	{
		List<Vector3> v=new List<Vector3>(); List<int> t=new List<int>();
		for(int i=0;i<path.Length;i++)
		{ Vector3 dir=path[(i+1)%path.Length]-path[i]; if(!closed && i==path.Length-1) dir=path[i]-path[i-1];
		  Vector3 normal=Vector3.Cross(dir.normalized,Vector3.up); Vector3 a=normal.normalized; if(a.sqrMagnitude<0.1f)a=Vector3.right; Vector3 b=Vector3.Cross(a,dir.normalized);
		  for(int j=0;j<6;j++){ float th=j*Mathf.PI*2/6; v.Add(path[i]+(a*Mathf.Cos(th)+b*Mathf.Sin(th))*radius);} }
		for(int i=0;i<(closed?path.Length:path.Length-1);i++) for(int j=0;j<6;j++)
		{ int a=i*6+j,b=i*6+(j+1)%6,c=((i+1)%path.Length)*6+j,d=((i+1)%path.Length)*6+(j+1)%6; t.AddRange(new[]{a,c,b,b,c,d}); }
		Mesh m=new Mesh(); m.SetVertices(v); m.SetTriangles(t,0); m.RecalculateNormals(); m.RecalculateBounds(); return m;
	}
	private static Texture2D BaitTexture(byte id)
	{
		// Builds a 64x64 sRGB texture with no mipmaps. Repeat wrapping lets the pattern tile
		// across the mesh.
		Texture2D tx=new Texture2D(64,64,TextureFormat.RGBA32,false,false){name="Rustwater bait texture "+id}; tx.filterMode=FilterMode.Bilinear; tx.wrapMode=TextureWrapMode.Repeat;
		// Id 229, id 228 and every other id each get a background and highlight colour pair. Id
		// 235 overrides both colours on the next line.
		Color back=id==229?new Color(.10f,.30f,.28f):id==228?new Color(.42f,.22f,.12f):new Color(.46f,.055f,.045f);
		Color bright=id==229?new Color(.32f,.64f,.57f):id==228?new Color(.72f,.56f,.29f):new Color(.88f,.55f,.28f);
		if(id==235){ back=new Color(.88f,.78f,.60f); bright=new Color(.48f,.74f,.52f); }
		// The random generator is seeded from the id, so a given id always yields the same
		// texture. For example, id 229 gives a seed of 9157+229*131=39156.
		Color[] pix=new Color[64*64]; System.Random rnd=new System.Random(9157+id*131);
		for(int y=0;y<64;y++)for(int x=0;x<64;x++)
		{ float grain=(float)rnd.NextDouble()*.22f; float edge=(x<4||x>59||y<4||y>59)?.68f:1f; Color c=back*(edge*(.86f+grain));
		  if(y>=24&&y<=39) c=Color.Lerp(c,bright,.68f); if(((x+y*3+id)%17)==0)c*=.52f; pix[y*64+x]=c; }
		for(int y=6;y<58;y++)
		{ int wave=id==229?(28+(y/5%2)*7):id==228?(31+(int)(Mathf.Sin(y*.45f)*4)):(27+(y%13)); for(int k=-1;k<=1;k++) if(wave+k>=0&&wave+k<64) pix[(wave+k)*64+y]=id==230?new Color(.23f,.015f,.012f):new Color(.08f,.07f,.045f); }
		// The arguments skip mipmap updates and keep the pixels readable after upload.
		tx.SetPixels(pix); tx.Apply(false,false); return tx;
	}
	internal static void Token(Item item,byte id,Material material)
	{
		Mesh mesh;
		// Ids up to 230 and id 235 get the generated texture. Ids 231 and 236 only get the tint,
		// and any other id throws.
		if(id<=230 || id==235)
		{
			mesh=RustwaterBaitModels.Create(id);
			material.SetColor("_Tint",Color.white);
			if(material.HasProperty("_BaseMap"))
			{
				material.SetTexture("_BaseMap",BaitTexture(id));
				material.SetFloat("_UseTexture",1f);
			}
		}
		else if(id==231 || id==236)
		{
			mesh=RustwaterBaitModels.Create(id);
			material.SetColor("_Tint",Color.white);
		}
		else throw new System.ArgumentOutOfRangeException(nameof(id));
		mesh.name="JALTANIX token "+id;
		if(id<=230 || id==235)
		{
			// Rustwater's saved catalogue runs after this Content patch and rewrites
			// inventory item names/mesh state. A stable child mesh keeps the big
			// generated winged baits visible even after restore.
			foreach(Renderer oldRenderer in item.GetComponentsInChildren<Renderer>(true)) oldRenderer.enabled=false;
			// Passing false keeps the child at the item's local origin, so the mesh bounds line up
			// with the item.
			GameObject obj=new GameObject("Rustwater bait model "+id); obj.transform.SetParent(item.transform,false);
			MeshFilter filter=obj.AddComponent<MeshFilter>(); filter.sharedMesh=mesh;
			MeshRenderer renderer=obj.AddComponent<MeshRenderer>(); renderer.sharedMaterial=material;
			// The renderer lists are replaced so that only the new child renderer is tracked. The
			// disabled originals are left out.
			FaunaPack.Write(item,"_renderers",new List<Renderer>{renderer});
			FaunaPack.Write(item,"_skinRenderers",new List<Renderer>());
			FaunaPack.Write(item,"_mesh",mesh); FaunaPack.Write(item,"_inventoryMeshScale",2f);
			// Keep even the generated baits usable after a save/restore or catalogue
			// rewrite. Leaving the catalogue's Lure-shaped colliders in place made
			// the much larger winged mesh appear immovable.
			BoxCollider pickup=FaunaPack.Read<Collider>(item,"_pickUpCollider") as BoxCollider;
			// The pickup collider is resized only when it is a BoxCollider, padded by 0.08 on each
			// axis.
			if(pickup){ pickup.center=mesh.bounds.center; pickup.size=mesh.bounds.size + Vector3.one*0.08f; }
			Collider[] old=FaunaPack.Read<Collider[]>(item,"_worldColliders"); foreach(Collider c in old) c.enabled=false;
			GameObject colliderObj=new GameObject("Bait body collider"); colliderObj.transform.SetParent(item.transform,false);
			// The body collider uses the exact mesh bounds with no padding, and it becomes the
			// only registered world collider.
			BoxCollider box=colliderObj.AddComponent<BoxCollider>(); box.center=mesh.bounds.center; box.size=mesh.bounds.size;
			FaunaPack.Write(item,"_worldColliders",new Collider[]{box});
			return;
		}
		// Ids 231 and 236 keep their existing components. Every filter, renderer and collider,
		// including inactive ones, is rewritten in place to use the new mesh and material.
		foreach(MeshFilter mf in item.GetComponentsInChildren<MeshFilter>(true)) mf.sharedMesh=mesh;
		foreach(MeshRenderer mr in item.GetComponentsInChildren<MeshRenderer>(true)) mr.sharedMaterial=material;
		foreach(MeshCollider mc in item.GetComponentsInChildren<MeshCollider>(true)) mc.sharedMesh=mesh;
		foreach(BoxCollider bc in item.GetComponentsInChildren<BoxCollider>(true)){ bc.center=mesh.bounds.center; bc.size=mesh.bounds.size + Vector3.one*0.08f; }
		FaunaPack.Write(item,"_mesh",mesh); FaunaPack.Write(item,"_inventoryMeshScale",2f);
	}
	internal static void Saw(Item item,Material material)
	{
		GameObject obj=new GameObject("SharkSaw serrated rostrum"); obj.transform.SetParent(item.transform,false);
		List<Vector3> v=new List<Vector3>(); List<int> t=new List<int>();
		for(int i=0;i<9;i++) foreach(float side in new[]{-1f,1f})
		{ float x=.40f+i*.17f; int b=v.Count;
		  v.Add(new Vector3(side*.12f,0,x)); v.Add(new Vector3(side*.36f,0,x+.09f)); v.Add(new Vector3(side*.12f,0,x+.15f)); v.Add(new Vector3(side*.12f,.065f,x+.08f));
		  // These four triangles close each tooth into a tetrahedron.
		  t.AddRange(new[]{b,b+1,b+3,b+1,b+2,b+3,b+2,b,b+3,b+2,b+1,b}); }
		Mesh mesh=new Mesh(); mesh.SetVertices(v);mesh.SetTriangles(t,0);mesh.RecalculateNormals();mesh.RecalculateBounds();
		obj.AddComponent<MeshFilter>().sharedMesh=mesh; obj.AddComponent<MeshRenderer>().sharedMaterial=material;
	}
}
