/*
 * Builds cached procedural materials, adds box, pin, faceted, tube and leaf meshes under a group,
 * and merges renderers that share a material into batched meshes. Surface keeps one material per
 * key in a static dictionary, so the first call's colour, metal, smoothness and pattern stay fixed
 * for that key. Equipment and Krill first add child pieces, then call Bake, which merges them per
 * material and disables the originals. Palette keeps a recoloured copy of each source material in
 * a second static dictionary. Weapon, Holo and Grip pass their transform on to
 * JaltanixWeaponPolish.
 */
using System.Collections.Generic; using System.Linq; using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons { internal static class JaltanixVisualQuality { static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>(); static readonly Dictionary<Material, Material> palettes = new Dictionary<Material, Material>();
/// <summary>
/// A cache hit returns at once and ignores the other arguments. Otherwise the 64x64 greyscale
/// detail texture is built around 1.0. The noise term spans -0.5 to 0.5 and is scaled by .055.
/// Pattern 1 adds a checker of 2x2-pixel cells (-.055 or +.045), pattern 2 adds a slanted sine of
/// amplitude .07, and any other value adds horizontal stripes of amplitude .035. For example, pixel
/// (0,0) with pattern 0 has noise -.5 and weave 0, so v is .9725.
/// </summary>
internal static Material Surface(string key, Color color, float metal, float smooth, int pattern = 0){Material m;if(materials.TryGetValue(key,out m))return m;m=JaltanixHolographic.Matte("JALTANIX quality "+key,color);const int n=64;Texture2D t=new Texture2D(n,n,TextureFormat.RGBA32,true){name="JALTANIX "+key+" surface"};t.wrapMode=TextureWrapMode.Repeat;t.filterMode=FilterMode.Bilinear;Color[] px=new Color[n*n];for(int y=0;y<n;y++)for(int x=0;x<n;x++){float noise=((x*17+y*31+x*y*3)%23)/22f-.5f,weave=pattern==2?Mathf.Sin((y*.7f+x*.06f))*.07f:pattern==1?(((x/2+y/2)%2==0)?-.055f:.045f):Mathf.Sin(y*2.1f)*.035f,v=1+noise*.055f+weave;px[y*n+x]=new Color(v,v,v,1);}
// Apply(true,true) rebuilds the mipmaps and makes the texture non-readable, so code that reads it
// back must copy it through the GPU, as Palette does.
t.SetPixels(px);t.Apply(true,true);m.SetTexture("_BaseMap",t);m.SetFloat("_Metallic",metal);m.SetFloat("_Smoothness",smooth);materials.Add(key,m);return m;}
/// <summary>
/// Each of these properties calls Surface on every access: the first access creates the material
/// and later ones return the cached one.
/// </summary>
static Material Steel=>Surface("blued steel",new Color(.15f,.19f,.22f),.55f,.32f);
static Material Edge=>Surface("machined edges",new Color(.36f,.4f,.42f),.65f,.38f);
static Material Black=>Surface("rubber recess",new Color(.035f,.045f,.044f),0,.08f,1);
static Material Polymer=>Surface("graphite polymer",new Color(.12f,.145f,.14f),.02f,.16f,1);
static Material Wood=>Surface("walnut wood",new Color(.27f,.16f,.095f),0,.19f,2);
/// <summary>
/// SetParent with false keeps the new group at identity in the parent's local space.
/// </summary>
static Transform Group(Transform parent,string name){var g=new GameObject(name).transform;g.SetParent(parent,false);g.gameObject.AddComponent<JaltanixAttachmentPresentationMarker>();return g;}
/// <summary>
/// Relies on JaltanixAttachmentGeometry.Box appending its object as the last child of parent; the new
/// mesh then gets projected UVs so the surface textures tile.
/// </summary>
static Transform Box(Transform parent,string name,Vector3 at,Vector3 size,Material material,float bevel=.002f){JaltanixAttachmentGeometry.Box(parent,name,at,size,bevel,material,parent.gameObject.layer);var c=parent.GetChild(parent.childCount-1);UV(c.GetComponent<MeshFilter>().sharedMesh);return c;}
/// <summary>
/// Projects UVs from the axis that dominates each vertex normal. X gives (z,y), Y gives (x,z), and
/// anything else gives (x,y). On a tie the later test decides, so a normal with equal X and Y
/// counts as Y or Z. The factor 13 repeats the texture about every .077 units. The mesh must have
/// one normal per vertex.
/// </summary>
static void UV(Mesh mesh){var v=mesh.vertices; var n=mesh.normals;var uv=new Vector2[v.Length];for(int i=0;i<uv.Length;i++){var nn=n[i];var p=v[i];uv[i]=Mathf.Abs(nn.x)>Mathf.Abs(nn.y)&&Mathf.Abs(nn.x)>Mathf.Abs(nn.z)?new Vector2(p.z,p.y)*13:Mathf.Abs(nn.y)>Mathf.Abs(nn.z)?new Vector2(p.x,p.z)*13:new Vector2(p.x,p.y)*13;}mesh.uv=uv;}
/// <summary>
/// Adds a knob of height radius*.55 and renames it, then adds a black slot box .57 radii along +X.
/// For radius .01 the slot is .001 x .0025 x .012.
/// </summary>
static void Pin(Transform parent,string name,Vector3 at,float radius,Material material){JaltanixAttachmentGeometry.Knob(parent,at,radius,radius*.55f,material,parent.gameObject.layer);var c=parent.GetChild(parent.childCount-1);c.name=name;UV(c.GetComponent<MeshFilter>().sharedMesh);Box(parent,name+" slot",at+Vector3.right*radius*.57f,new Vector3(radius*.1f,radius*.25f,radius*1.2f),Black,radius*.03f);}
/// <summary>
/// Groups enabled renderers by shared material and skips groups of one. Every transform is taken
/// relative to root, so the batch object, parented with identity, lands in place. All pieces merge
/// into one submesh. The originals are only disabled, so a later pass that filters on enabled
/// counts each piece once.
/// </summary>
internal static void Bake(Transform root){foreach(var group in root.GetComponentsInChildren<MeshRenderer>(true).Where(r=>r.enabled).GroupBy(r=>r.sharedMaterial)){var renderers=group.ToArray();if(renderers.Length<2)continue;var mesh=new Mesh{name="JALTANIX quality batch "+group.Key.name};mesh.CombineMeshes(renderers.Select(r=>new CombineInstance{mesh=r.GetComponent<MeshFilter>().sharedMesh,transform=root.worldToLocalMatrix*r.transform.localToWorldMatrix}).ToArray(),true,true);var go=new GameObject(mesh.name){layer=root.gameObject.layer};go.transform.SetParent(root,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;go.AddComponent<MeshRenderer>().sharedMaterial=group.Key;foreach(var renderer in renderers)renderer.enabled=false;}}
/// <summary>
/// For each renderer that has a _BaseMap texture, the texture is copied through a temporary render
/// texture and read back, and the previously active render texture is restored. If id is 242 and
/// the texture has exactly 8 pixels, a fixed 8-colour table replaces it. Otherwise each pixel moves
/// 32% toward a tinted grey: pure red (grey .299) becomes about (.758,.085,.089). The cache key is
/// only the source material, so id counts only on its first use.
/// </summary>
static void Palette(Transform visual,byte id){foreach(var renderer in visual.GetComponentsInChildren<MeshRenderer>(true)){var source=renderer.sharedMaterial;if(!source||!source.HasProperty("_BaseMap"))continue;if(!palettes.TryGetValue(source,out var material)){var old=source.GetTexture("_BaseMap") as Texture2D;if(!old)continue;material=new Material(source){name=source.name+" refined palette"};var t=new Texture2D(old.width,old.height,TextureFormat.RGBA32,false);var r=RenderTexture.GetTemporary(old.width,old.height,0,RenderTextureFormat.ARGB32);var act=RenderTexture.active;Graphics.Blit(old,r);RenderTexture.active=r;t.ReadPixels(new Rect(0,0,old.width,old.height),0,0);RenderTexture.active=act;RenderTexture.ReleaseTemporary(r);var pixels=t.GetPixels();if(id==242&&pixels.Length==8){pixels=new[]{new Color(.135f,.17f,.19f),new Color(.215f,.25f,.27f),new Color(.34f,.38f,.4f),new Color(.28f,.17f,.1f),new Color(.14f,.085f,.05f),new Color(.37f,.24f,.13f),new Color(.025f,.03f,.035f),new Color(.54f,.53f,.43f)};}else{for(int i=0;i<pixels.Length;i++){var g=pixels[i].grayscale;pixels[i]=Color.Lerp(pixels[i],new Color(g*.82f,g*.89f,g*.93f,pixels[i].a),.32f);}}t.name=material.name;t.filterMode=FilterMode.Point;t.wrapMode=TextureWrapMode.Clamp;t.SetPixels(pixels);t.Apply(false,false);material.SetTexture("_BaseMap",t);palettes.Add(source,material);}renderer.sharedMaterial=material;}}
internal static void Weapon(Transform visual,byte id){JaltanixWeaponPolish.Weapon(visual,id);}
/// <summary>
/// Only the transform is passed on to JaltanixWeaponPolish.
/// </summary>
internal static void Holo(Transform body,Material housing,Material trim,Material rubber,int layer){JaltanixWeaponPolish.Holo(body);}
internal static void Grip(Transform root,Material polymer,Material metal){JaltanixWeaponPolish.Foregrip(root);}
/// <summary>
/// Materials come from substrings in renderer names, and the order of tests matters: a backpack
/// part named with both "Strap" and "Buckle" gets Edge. Only a carrier part named exactly "Plate"
/// gets slate. Readable meshes are cloned before their UVs are rewritten, so the shared source mesh
/// stays unchanged.
/// </summary>
internal static void Equipment(Transform root,bool backpack){var olive=Surface("olive canvas",new Color(.25f,.31f,.22f),0,.08f,1);var sage=Surface("sage fabric panels",new Color(.36f,.4f,.28f),0,.09f,1);var navy=Surface("navy carrier fabric",new Color(.105f,.15f,.18f),0,.08f,1);var slate=Surface("slate armour plate",new Color(.2f,.27f,.3f),.2f,.23f);foreach(var r in root.GetComponentsInChildren<MeshRenderer>(true)){var n=r.name;r.sharedMaterial=backpack?(n.Contains("Buckle")||n.Contains("Loop")?Edge:n.Contains("Strap")?Black:n.Contains("Flap")?sage:olive):(n.Contains("Buckle")?Edge:n.Contains("Strap")?Black:n=="Plate"?slate:navy);var f=r.GetComponent<MeshFilter>();if(f&&f.sharedMesh.isReadable){var mesh=Object.Instantiate(f.sharedMesh);f.sharedMesh=mesh;UV(mesh);}}
// The detail group is created after the material loop, so its boxes keep the materials passed to
// Box.
var detail=Group(root,backpack?"Backpack sewn panels":"Plate carrier details");
// The side loops mirror backpack parts across X and carrier parts across Z, giving front and back
// plates at ±.328. The webbing grid makes 4 rows by 5 columns on each side, 40 loops in all, with
// x from -.168 to .168 and y from .137 to -.097.
if(backpack){Box(detail,"Front compartment",new Vector3(0,-.115f,-.171f),new Vector3(.36f,.28f,.083f),olive,.038f);Box(detail,"Front pocket flap",new Vector3(0,.022f,-.221f),new Vector3(.38f,.053f,.037f),sage,.012f);Box(detail,"Pocket zip recess",new Vector3(0,-.001f,-.242f),new Vector3(.27f,.007f,.006f),Black,.001f);Box(detail,"Zip pull",new Vector3(.102f,-.023f,-.249f),new Vector3(.014f,.032f,.008f),Edge,.002f);foreach(float side in new[]{-1f,1f}){Box(detail,"Stitched pocket edging",new Vector3(side*.168f,-.123f,-.216f),new Vector3(.008f,.235f,.01f),sage,.002f);Box(detail,"Lower reinforcement",new Vector3(side*.23f,-.289f,-.086f),new Vector3(.073f,.11f,.13f),Black,.02f);Box(detail,"Flap fastening tab",new Vector3(side*.14f,.092f,-.264f),new Vector3(.049f,.055f,.017f),Black,.006f);Box(detail,"Buckle centre bar",new Vector3(side*.14f,.082f,-.275f),new Vector3(.048f,.008f,.006f),Edge,.002f);}Box(detail,"Top carry handle",new Vector3(0,.368f,-.012f),new Vector3(.2f,.025f,.035f),Black,.008f);foreach(float side in new[]{-1f,1f})Box(detail,"Handle anchor",new Vector3(side*.088f,.346f,-.012f),new Vector3(.025f,.043f,.035f),Black,.002f);}else{foreach(float side in new[]{-1f,1f}){Box(detail,"Plate cover bevel",new Vector3(0,.025f,side*.328f),new Vector3(.445f,.495f,.025f),slate,.055f);Box(detail,"Fabric plate rim",new Vector3(0,.252f,side*.326f),new Vector3(.39f,.04f,.037f),navy,.012f);for(int row=0;row<4;row++)for(int col=0;col<5;col++)Box(detail,"Webbing loop",new Vector3((col-2)*.084f,.137f-row*.078f,side*.351f),new Vector3(.068f,.018f,.011f),navy,.003f);Box(detail,"Plate lower seam",new Vector3(0,-.207f,side*.348f),new Vector3(.33f,.008f,.008f),Black,.002f);Box(detail,"Carrier release tab",new Vector3(side*.25f,.23f,.286f),new Vector3(.032f,.063f,.025f),Black,.005f);Box(detail,"Shoulder reinforcement",new Vector3(side*.25f,.373f,0),new Vector3(.1f,.027f,.31f),navy,.008f);Box(detail,"Shoulder fastener",new Vector3(side*.25f,.39f,.15f),new Vector3(.087f,.02f,.049f),Edge,.005f);}Box(detail,"Front utility pouch",new Vector3(-.107f,-.033f,.376f),new Vector3(.13f,.19f,.062f),navy,.017f);Box(detail,"Pouch lid",new Vector3(-.107f,.061f,.416f),new Vector3(.134f,.033f,.025f),slate,.006f);}
// Only the detail boxes are merged, because Bake searches just this group.
Bake(detail);}
/// <summary>
/// Traces an ellipsoid with 6 latitude bands over π and 10 longitude steps of π/5, covering 2π.
/// Each quad gets its own 4 vertices, 240 in total, so RecalculateNormals gives flat facets. The
/// unit points are scaled by size/2, so size is the full extent.
/// </summary>
static void Facet(Transform root,string name,Vector3 centre,Vector3 size,Material mat){var v=new List<Vector3>();var t=new List<int>();for(int band=0;band<6;band++)for(int step=0;step<10;step++){float a0=band/6f*Mathf.PI,a1=(band+1)/6f*Mathf.PI,b0=step/5f*Mathf.PI,b1=(step+1)/5f*Mathf.PI;var p=new[]{new Vector3(Mathf.Sin(a0)*Mathf.Cos(b0),Mathf.Cos(a0),Mathf.Sin(a0)*Mathf.Sin(b0)),new Vector3(Mathf.Sin(a1)*Mathf.Cos(b0),Mathf.Cos(a1),Mathf.Sin(a1)*Mathf.Sin(b0)),new Vector3(Mathf.Sin(a1)*Mathf.Cos(b1),Mathf.Cos(a1),Mathf.Sin(a1)*Mathf.Sin(b1)),new Vector3(Mathf.Sin(a0)*Mathf.Cos(b1),Mathf.Cos(a0),Mathf.Sin(a0)*Mathf.Sin(b1))};int o=v.Count;v.AddRange(p.Select(q=>centre+Vector3.Scale(q,size*.5f)));t.AddRange(new[]{o,o+2,o+1,o,o+3,o+2});}
var m=new Mesh{name="JALTANIX faceted "+name};m.SetVertices(v);m.SetTriangles(t,0);m.RecalculateNormals();m.RecalculateBounds();UV(m);var g=new GameObject(name);g.transform.SetParent(root,false);g.AddComponent<MeshFilter>().sharedMesh=m;g.AddComponent<MeshRenderer>().sharedMaterial=mat;}
/// <summary>
/// Adding the child count to the name keeps repeated limb names distinct, so root.Find reaches the
/// object Apply just created and not an earlier one.
/// </summary>
static void Limb(Transform root,string name,Vector3 from,Vector3 to,float width,Material mat){name=name+" "+root.childCount;var s=new JaltanixWeaponPolish.Shape();s.Tube(0,from,to,width*.5f,0,6,width*.24f);s.Apply(root,name);root.Find(name).GetComponent<MeshRenderer>().sharedMaterial=mat;}
/// <summary>
/// Six outline points in XZ are turned by yaw about Y. Each edge forms one triangle to a point .008
/// above at and one with reversed winding to a point .003 below, making a thin two-sided leaf. The
/// name is not made unique, so callers pass distinct names.
/// </summary>
static void TailLeaf(Transform root,string name,Vector3 at,float width,float length,float yaw,Material mat){var s=new JaltanixWeaponPolish.Shape();var rot=Quaternion.Euler(0,yaw,0);Vector3[] pts={new Vector3(0,0,length*.4f),new Vector3(-width*.38f,0,length*.08f),new Vector3(-width*.5f,0,-length*.38f),new Vector3(0,0,-length*.55f),new Vector3(width*.5f,0,-length*.38f),new Vector3(width*.38f,0,length*.08f)};for(int i=0;i<6;i++){int n=(i+1)%6;s.Face(0,at+rot*pts[n],at+rot*pts[i],at+Vector3.up*.008f);s.Face(0,at+rot*pts[i],at+rot*pts[n],at-Vector3.up*.003f);}s.Apply(root,name);root.Find(name).GetComponent<MeshRenderer>().sharedMaterial=mat;}
/// <summary>
/// Existing renderers are only disabled. Seven abdominal segments step -.055 in z and drop by
/// t²*.065. Segment 3 (t≈.43) sits at y≈-.018, z=-.13, size ≈(.100,.084,.067). Segments 0 to 4 get
/// one swimmeret on each side.
/// </summary>
internal static Mesh Krill(Transform visual){foreach(var r in visual.GetComponentsInChildren<Renderer>(true))r.enabled=false;var anatomy=Group(visual,"Polar Krill anatomy");var shell=Surface("krill coral shell",new Color(.62f,.28f,.26f),.03f,.23f);var pearl=Surface("krill pearl joints",new Color(.79f,.52f,.43f),.02f,.19f);var limbMat=Surface("krill carapace",new Color(.37f,.145f,.19f),.03f,.24f);Facet(anatomy,"Thorax carapace",new Vector3(0,.02f,.14f),new Vector3(.145f,.125f,.21f),shell);Facet(anatomy,"Head shield",new Vector3(0,.025f,.257f),new Vector3(.095f,.095f,.12f),pearl);for(int seg=0;seg<7;seg++){float t=seg/7f;Facet(anatomy,"Abdominal segment "+seg,new Vector3(0,-.006f-t*t*.065f,.035f-seg*.055f),new Vector3(.134f-t*.08f,.108f-t*.055f,.067f),seg%2==0?shell:pearl);if(seg<5)foreach(float side in new[]{-1f,1f})Limb(anatomy,"Swimmeret",new Vector3(side*(.058f-t*.029f),-.04f-t*.04f,.026f-seg*.055f),new Vector3(side*(.084f-t*.03f),-.1f-t*.035f,.05f-seg*.055f),.008f,limbMat);}
// After Bake, the enabled renderers are the batches plus any material used only once, so the final
// combine counts each piece once. It merges them into a single submesh in visual's space and
// returns that mesh without attaching it.
foreach(float side in new[]{-1f,1f}){Facet(anatomy,"Eye",new Vector3(side*.05f,.057f,.274f),new Vector3(.026f,.028f,.028f),Black);Limb(anatomy,"Eye stalk",new Vector3(side*.036f,.031f,.27f),new Vector3(side*.05f,.057f,.274f),.009f,limbMat);Limb(anatomy,"Antenna base",new Vector3(side*.034f,.022f,.299f),new Vector3(side*.076f,.050f,.362f),.009f,pearl);Limb(anatomy,"Long antenna",new Vector3(side*.076f,.050f,.362f),new Vector3(side*.175f,.039f,.449f),.004f,limbMat);for(int pair=0;pair<5;pair++){var shoulder=new Vector3(side*.053f,-.024f,.17f-pair*.03f);var knee=shoulder+new Vector3(side*.041f,-.048f,.02f);Limb(anatomy,"Walking leg upper",shoulder,knee,.008f,pearl);Limb(anatomy,"Walking leg tip",knee,knee+new Vector3(side*.021f,-.049f,-.026f),.005f,limbMat);}TailLeaf(anatomy,"Tail fan "+side,new Vector3(side*.035f,-.074f,-.369f),.063f,.11f,side*28f,shell);Limb(anatomy,"Tail vein "+side,new Vector3(side*.017f,-.065f,-.331f),new Vector3(side*.063f,-.069f,-.399f),.004f,pearl);}Limb(anatomy,"Rostrum",new Vector3(0,.055f,.285f),new Vector3(0,.058f,.344f),.018f,shell);TailLeaf(anatomy,"Tail telson",new Vector3(0,-.073f,-.385f),.034f,.116f,0,pearl);Bake(anatomy);var mesh=new Mesh{name="JALTANIX detailed Polar Krill icon"};mesh.CombineMeshes(anatomy.GetComponentsInChildren<MeshRenderer>(true).Where(r=>r.enabled).Select(r=>new CombineInstance{mesh=r.GetComponent<MeshFilter>().sharedMesh,transform=visual.worldToLocalMatrix*r.transform.localToWorldMatrix}).ToArray(),true,true);return mesh;}
}}
