/*
 * Loads the island's carried gear, drives its on-screen backpack, and hangs worn backpack and vest
 * models on players. Authored meshes and one shared URP Lit material come from embedded resources
 * on first use, and backpack meshes are swapped by level. Tick is the per-frame entry: it
 * refreshes worn models for every player, then builds the HUD once the game's UI exists and opens
 * or closes the 27-slot panel. While the panel is open, two patched game members keep player input
 * blocked and the cursor unlocked. Reset tears down the UI and every worn-equipment component.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
    internal static class JaltanixEquipmentModels
    {
        /// <summary>
        /// Meshes keyed by the name stored in Models.bin, filled once by Load; Mesh throws
        /// KeyNotFoundException for a name the file did not contain.
        /// </summary>
        private static readonly Dictionary<string,Mesh> meshes=new Dictionary<string,Mesh>();
        private static Material surface;
        /// <summary>
        /// Every access runs Load first, so callers never receive the material before the mesh
        /// table is filled.
        /// </summary>
        internal static Material Surface{get{Load();return surface;}}
        private static Stream Resource(string name)
        {
            // Resource names are the fixed prefix plus the file name; a missing resource fails
            // here with the asset name instead of as a null stream later.
            Stream result=typeof(JaltanixEquipmentModels).Assembly.GetManifestResourceStream("TORTENEX.DLC.JALTANIX.Equipment."+name);
            if(result==null)throw new InvalidOperationException("Missing authored equipment asset: "+name);
            return result;
        }

        private static Texture2D Texture(string name,bool linear)
        {
            using(Stream s=Resource(name))
            using(MemoryStream memory=new MemoryStream())
            {
                s.CopyTo(memory);
                // The 2x2 size is only a starting size, because LoadImage resizes the texture to
                // the decoded image. The linear flag keeps the response map out of sRGB
                // conversion, while the colour atlas is read as sRGB.
                Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,true,linear){name="JALTANIX equipment "+name,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
                MethodInfo load=typeof(ImageConversion).GetMethod("LoadImage",new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)});
                // The third argument marks the texture non-readable after upload, dropping its CPU
                // copy; a false return means the bytes did not decode as an image.
                if(!(bool)load.Invoke(null,new object[]{texture,memory.ToArray(),true}))throw new InvalidOperationException("Invalid equipment atlas: "+name);
                return texture;
            }
        }

        private static void Load()
        {
            // surface is assigned only after every mesh has been read, so it doubles as the
            // loaded-once flag.
            if(surface)return;
            using(BinaryReader reader=new BinaryReader(Resource("Models.bin")))
            {
                // The layout is an 8-byte ASCII tag, an Int32 mesh count, then per mesh a
                // length-prefixed UTF-8 name, vertex and index counts, eight floats per vertex
                // (position, normal, UV) and the Int32 indices.
                if(Encoding.ASCII.GetString(reader.ReadBytes(8))!="FSTEQ001")throw new InvalidOperationException("Equipment mesh format changed");
                int count=reader.ReadInt32();
                for(int meshIndex=0;meshIndex<count;meshIndex++)
                {
                    string name=Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                    int vertices=reader.ReadInt32(),triangles=reader.ReadInt32();
                    Vector3[] p=new Vector3[vertices],n=new Vector3[vertices];Vector2[] uv=new Vector2[vertices];int[] t=new int[triangles];
                    for(int v=0;v<vertices;v++)
                    {
                        p[v]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
                        n[v]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
                        uv[v]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
                    }
                    // triangles counts indices rather than triangles, so Unity accepts the array
                    // only when it is a multiple of three.
                    for(int i=0;i<triangles;i++)t[i]=reader.ReadInt32();
                    Mesh mesh=new Mesh{name="JALTANIX authored equipment "+name,vertices=p,normals=n,uv=uv,triangles=t};
                    // Bounds are recomputed from the positions just read; a name that appears
                    // twice in the file makes Add throw.
                    mesh.RecalculateBounds();meshes.Add(name,mesh);
                }
            }
            Shader shader=Shader.Find("Universal Render Pipeline/Lit");
            if(!shader)throw new InvalidOperationException("Equipment URP Lit unavailable");
            surface=new Material(shader){name="JALTANIX equipment canvas webbing hardware atlas"};
            surface.SetTexture("_BaseMap",Texture("Surface.png",false));surface.SetColor("_BaseColor",Color.white);
            // The gloss map needs its keyword to be sampled; with a gloss map URP Lit multiplies
            // the map's alpha by _Smoothness, so 1 leaves it unchanged.
            surface.SetTexture("_MetallicGlossMap",Texture("Response.png",true));surface.EnableKeyword("_METALLICSPECGLOSSMAP");
            surface.SetFloat("_Smoothness",1);surface.SetColor("_EmissionColor",Color.black);surface.DisableKeyword("_EMISSION");
        }

        internal static Mesh Mesh(string name){Load();return meshes[name];}
        /// <summary>
        /// Each part shares the one surface material and takes the root's layer, so it renders and
        /// culls like its parent.
        /// </summary>
        private static MeshFilter Part(Transform root,string name,string mesh)
        {
            GameObject child=new GameObject(name);child.transform.SetParent(root,false);child.layer=root.gameObject.layer;
            MeshFilter filter=child.AddComponent<MeshFilter>();filter.sharedMesh=Mesh(mesh);child.AddComponent<MeshRenderer>().sharedMaterial=Surface;
            return filter;
        }

        /// <summary>
        /// A backpack gets two parts plus a JaltanixBackpackVisual that starts them at level 0;
        /// armor is a single part using the ArmorI mesh.
        /// </summary>
        internal static GameObject Create(Transform parent,bool backpack)
        {
            GameObject root=new GameObject(backpack?"Backpack":"BodyArmor");root.transform.SetParent(parent,false);
            if(backpack)
            {
                MeshFilter body=Part(root.transform,"CanvasBody","BackpackBody0"),harness=Part(root.transform,"ShoulderHarness","BackpackHarness0");
                root.AddComponent<JaltanixBackpackVisual>().Bind(body,harness);
            }
            else Part(root.transform,"Carrier","ArmorI");
            return root;
        }
    }

    /// <summary>
    /// Keeps both backpack meshes matched to a saved level; Level reports the last level applied.
    /// </summary>
    internal sealed class JaltanixBackpackVisual:MonoBehaviour
    {
        [SerializeField]private MeshFilter body,harness;
        /// <summary>
        /// Starts at -1 so the first Apply always assigns meshes.
        /// </summary>
        private int applied=-1;
        internal int Level{get{return applied;}}
        internal void Bind(MeshFilter b,MeshFilter h){body=b;harness=h;Apply(0);}
        internal void Apply(int savedLevel)
        {
            // Levels are clamped to 0..11, so mesh names run from BackpackBody0 to BackpackBody11
            // and a saved level 12 uses the level-11 meshes; repeating the current level does
            // nothing.
            int level=Mathf.Clamp(savedLevel,0,11);
            if(applied==level)return;body.sharedMesh=JaltanixEquipmentModels.Mesh("BackpackBody"+level);harness.sharedMesh=JaltanixEquipmentModels.Mesh("BackpackHarness"+level);applied=level;
        }
    }

    /// <summary>
    /// The slot button and text lists are index-aligned with backpack grid positions, and Open is
    /// what the two input patches read.
    /// </summary>
    internal static class JaltanixEquipmentPresentation
    {
        private static readonly List<Button> slots=new List<Button>();
        private static readonly List<TextMeshProUGUI> slotTexts=new List<TextMeshProUGUI>();
        private static GameObject hud,panel;private static TextMeshProUGUI bagText,title;
        internal static bool Open{get{return panel&&panel.activeSelf;}}

        internal static void Install(Harmony h)
        {
            // While the panel is open, BlockInputs reads true for the local player only, and every
            // ToggleMouse call is forced to unlock the cursor.
            h.Patch(AccessTools.PropertyGetter(typeof(Player),"BlockInputs"),postfix:new HarmonyMethod(typeof(JaltanixEquipmentPresentation),"Block"));
            h.Patch(AccessTools.Method(typeof(PlayerCamera),"ToggleMouse"),prefix:new HarmonyMethod(typeof(JaltanixEquipmentPresentation),"Mouse"));
        }
        private static void Block(Player __instance,ref bool __result){if(__instance==Player.LocalPlayer&&Open)__result=true;}
        private static void Mouse(ref bool unlock){if(Open)unlock=true;}

        internal static void Tick()
        {
            JaltanixBackpackInput.Tick();
            // Every player, remote ones included, gets a worn-equipment component on first sight
            // and is refreshed each frame; a null state hides that player's models.
            foreach(Player p in PlayerManager.Players) {if(p){JaltanixWornEquipment wear=p.GetComponent<JaltanixWornEquipment>();if(!wear)wear=p.gameObject.AddComponent<JaltanixWornEquipment>();wear.Refresh(p,JaltanixPlayerEquipment.Get(p));}}
            Player local=Player.LocalPlayer;JaltanixEquipmentState state=JaltanixPlayerEquipment.Get(local);JaltanixArmorVitals.Tick(local,state);
            // Without a local player or a synced state, the HUD hides and the panel closes.
            if(!local||state==null){if(hud)hud.SetActive(false);Close();return;}
            // Build can return without creating the HUD while the game UI is not ready, and the
            // check after it retries on the next frame. The panel also closes when the player is
            // dead, paused or typing, or when the UI is disabled.
            if(!hud)Build();if(!hud)return;bool visible=local.Vitals.Health>0&&!PlayerUI.UIDisabled;hud.SetActive(visible);if(!visible||PauseManager.IsPaused||ChatManager.IsTyping){Close();return;}
            bagText.transform.parent.gameObject.SetActive(state.BackpackOwned);
            // Counts occupied keys from NativeSlots to NativeSlots+Capacity-1; with capacity 6
            // that is keys 9 to 14, shown for example as "3 / 6" followed by the bound key.
            bagText.text=local.Inventory._items.Count(k=>k.Key>=JaltanixEquipmentRules.NativeSlots&&k.Key<JaltanixEquipmentRules.NativeSlots+state.Capacity&&k.Value).ToString()+" / "+state.Capacity.ToString()+"   ["+JaltanixBackpackInput.Display+"]";
            // The panel is toggled before ToggleMouse so that the Mouse prefix already sees the
            // new state.
            if(JaltanixBackpackInput.Pressed&&state.BackpackOwned&&!ChatManager.IsTyping){panel.SetActive(!panel.activeSelf);PlayerCamera.ToggleMouse(panel.activeSelf);}
            if(Open&&Keyboard.current!=null&&Keyboard.current.escapeKey.wasPressedThisFrame)Close();
            if(!state.BackpackOwned)Close();
            if(!Open)return;
            title.text=FrostboundQuests.Text("Рюкзак","Backpack")+" — "+state.Capacity.ToString()+FrostboundQuests.Text(" слотов\nКлик: взять / убрать предмет из рук • Shift-клик: в карманы • "," slots\nClick: equip / store held item • Shift-click: to pockets • ")+JaltanixBackpackInput.Display+FrostboundQuests.Text(": закрыть",": close");
            for(int index=0;index<JaltanixEquipmentRules.GridSlots;index++)
            {
                bool unlocked=index<state.Capacity;Item item;local.Inventory._items.TryGetValue((byte)(JaltanixEquipmentRules.NativeSlots+index),out item);
                // Slots past Capacity stay visible but cannot be clicked, with a dark fill and ×;
                // unlocked slots show the item name or, when empty, their 1-based number.
                slots[index].interactable=unlocked;slots[index].image.color=!unlocked?new Color(.07f,.09f,.12f,.92f):item?new Color(.19f,.34f,.41f,.98f):new Color(.12f,.19f,.25f,.98f);
                slotTexts[index].text=!unlocked?"×":item?item.GetName():(index+1).ToString();slotTexts[index].color=unlocked?Color.white:new Color(.35f,.42f,.48f);
            }
        }

        private static RectTransform Rect(string name,Transform parent,Vector2 anchor,Vector2 pos,Vector2 size)
        {
            // Both anchors sit on one point, so size comes only from sizeDelta and pos is an
            // offset from that point.
            RectTransform r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);r.anchorMin=r.anchorMax=anchor;r.pivot=new Vector2(.5f,.5f);r.anchoredPosition=pos;r.sizeDelta=size;return r;
        }
        private static TextMeshProUGUI Text(Transform parent,TMP_FontAsset font,string name,Vector2 position,Vector2 size,int fontSize)
        {
            // Text ignores raycasts so it never takes clicks meant for the slot button underneath.
            TextMeshProUGUI text=Rect(name,parent,new Vector2(.5f,.5f),position,size).gameObject.AddComponent<TextMeshProUGUI>();text.font=font;text.fontSize=fontSize;text.alignment=TextAlignmentOptions.Center;text.raycastTarget=false;return text;
        }
        private static Image Icon(Transform parent,string name,Vector2 pos)
        {
            // A missing icon texture leaves a blank 28x28 image instead of failing.
            Image image=Rect(name,parent,new Vector2(.5f,.5f),pos,new Vector2(28,28)).gameObject.AddComponent<Image>();Texture2D t=FrostboundPack.Instance.EquipmentIcon(name);if(t)image.sprite=Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f));image.raycastTarget=false;return image;
        }
        internal static void AmmoIcon(Transform hud)
        {
            // An existing Ammo child stops a second icon, and nothing is added until the pack
            // reports Ready.
            if(hud.Find("Ammo")||FrostboundPack.Instance==null||!FrostboundPack.Instance.Ready)return;
            Icon(hud,"Ammo",new Vector2(-114,-12));
        }

        private static void Build()
        {
            // Game UI fields are read by reflection; any missing piece leaves hud null, so Tick
            // calls Build again later.
            PlayerUI ui=(PlayerUI)AccessTools.Field(typeof(PlayerUI),"_instance").GetValue(null);if(!ui)return;
            CanvasGroup main=FaunaPack.Read<CanvasGroup>(ui,"_mainCanvas");TextMeshProUGUI fontSource=ui.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t=>t.font);if(!main||!fontSource)return;
            // A zero-size anchor at the bottom-left corner, offset by (150, 200); the capacity
            // strip is placed around it.
            hud=Rect("JALTANIX equipment HUD",main.transform,new Vector2(0,0),new Vector2(150,200),Vector2.zero).gameObject;
            RectTransform status=Rect("Backpack capacity",hud.transform,Vector2.zero,new Vector2(0,0),new Vector2(210,34));bagText=Text(status,fontSource.font,"Capacity",new Vector2(15,0),new Vector2(155,32),19);Icon(status,"Backpack",new Vector2(-85,0));
            panel=Rect("JALTANIX backpack 3x9",main.transform,new Vector2(.5f,.5f),Vector2.zero,new Vector2(960,370)).gameObject;panel.AddComponent<Image>().color=new Color(.025f,.045f,.065f,.97f);
            title=Text(panel.transform,fontSource.font,"Title",new Vector2(0,136),new Vector2(920,76),19);
            for(int i=0;i<JaltanixEquipmentRules.GridSlots;i++)
            {
                // The slots form three rows of nine with x=(i%9-4)*103 and y=55-(i/9)*86, so slot
                // 10 lands at (-309, -31). idx is a per-iteration copy so each listener keeps its
                // own index.
                int idx=i;RectTransform r=Rect("Backpack slot "+i,panel.transform,new Vector2(.5f,.5f),new Vector2((i%9-4)*103,55-i/9*86),new Vector2(97,79));Image image=r.gameObject.AddComponent<Image>();Button b=r.gameObject.AddComponent<Button>();b.targetGraphic=image;
                b.onClick.AddListener(()=>{
                    // The expected item is whatever now sits in this backpack slot, or -1 when the
                    // slot is empty.
                    Player p=Player.LocalPlayer;if(!p)return;Item held;p.Inventory._items.TryGetValue((byte)(JaltanixEquipmentRules.NativeSlots+idx),out held);
                    bool shift=Keyboard.current!=null&&(Keyboard.current.leftShiftKey.isPressed||Keyboard.current.rightShiftKey.isPressed);
                    // Shift adds 128 to the slot byte; slot indexes stay below 27, so the flag
                    // never overlaps an index.
                    JaltanixPlayerEquipment.Request(10,(byte)(idx+(shift?128:0)),held?held.ObjectId:-1);
                });
                slots.Add(b);TextMeshProUGUI t=Text(r,fontSource.font,"Item",Vector2.zero,new Vector2(89,72),14);t.enableAutoSizing=true;t.fontSizeMin=10;t.fontSizeMax=14;slotTexts.Add(t);
            }
            panel.SetActive(false);
        }
        /// <summary>
        /// The panel is hidden before ToggleMouse(false); otherwise the Mouse prefix would still
        /// see Open and force the cursor unlocked again.
        /// </summary>
        private static void Close(){if(!Open)return;panel.SetActive(false);PlayerCamera.ToggleMouse(false);}

        internal static void Reset()
        {
            // The slot lists must be cleared because Build appends to them, and stale entries
            // would shift every index after a rebuild.
            Close();JaltanixArmorVitals.Reset();if(hud)UnityEngine.Object.Destroy(hud);if(panel)UnityEngine.Object.Destroy(panel);hud=null;panel=null;slots.Clear();slotTexts.Clear();
            // Destroying each worn component also destroys its attached models through OnDestroy.
            foreach(JaltanixWornEquipment worn in UnityEngine.Object.FindObjectsByType<JaltanixWornEquipment>(FindObjectsInactive.Include)) UnityEngine.Object.Destroy(worn);
        }
    }

    /// <summary>
    /// Attaches worn backpack and vest prefabs to one player's body when first needed and hides
    /// them on death; the local player's own worn renderers are switched off.
    /// </summary>
    internal sealed class JaltanixWornEquipment:MonoBehaviour
    {
        private GameObject backpack,vest;private Player player;private JaltanixBackpackVisual backpackVisual;private Renderer[] backpackRenderers,vestRenderers;
        /// <summary>
        /// visibilityReady is cleared whenever the renderer arrays change, so the next Refresh
        /// applies local or remote visibility again.
        /// </summary>
        private bool visibilityReady,lastLocal;
        /// <summary>
        /// 0 never equals a tier after normalisation (1 to 3), so the first vest always gets its
        /// tier visual applied.
        /// </summary>
        private int shownArmorTier;
        internal void Refresh(Player p,JaltanixEquipmentState state)
        {
            player=p;if(state==null){if(backpack)backpack.SetActive(false);if(vest)vest.SetActive(false);return;}
            // Attach returns null when the prefab or the body is missing, and the next Refresh
            // tries again.
            if(state.BackpackOwned&&!backpack){backpack=Attach("Backpack",new Vector3(0,.07f,-.47f));if(backpack){backpackVisual=backpack.GetComponent<JaltanixBackpackVisual>();backpackRenderers=backpack.GetComponentsInChildren<Renderer>(true);visibilityReady=false;}}
            if(state.HasBodyArmor&&!vest){vest=Attach("BodyArmor",new Vector3(0,.02f,0));if(vest){vestRenderers=vest.GetComponentsInChildren<Renderer>(true);visibilityReady=false;}}
            if(backpack){backpack.SetActive(state.BackpackOwned&&!p.Dying.IsDead);backpackVisual.Apply(state.BackpackLevel);}
            if(vest)vest.SetActive(state.HasBodyArmor&&!p.Dying.IsDead);
            // The renderer list is collected again after the tier visual runs, so visibility
            // covers whatever renderers the vest has at that point.
            if(vest&&shownArmorTier!=state.ArmorTier){TORTENEX.DLC.JALTANIX.Content.Island8.LuminousArmorVisual armorVisual=vest.GetComponent<TORTENEX.DLC.JALTANIX.Content.Island8.LuminousArmorVisual>();if(!armorVisual)armorVisual=vest.AddComponent<TORTENEX.DLC.JALTANIX.Content.Island8.LuminousArmorVisual>();armorVisual.Apply(state.ArmorTier);shownArmorTier=state.ArmorTier;vestRenderers=vest.GetComponentsInChildren<Renderer>(true);visibilityReady=false;}
            bool local=p==Player.LocalPlayer;if(!visibilityReady||local!=lastLocal){if(backpackRenderers!=null)foreach(Renderer r in backpackRenderers)r.enabled=!local;if(vestRenderers!=null)foreach(Renderer r in vestRenderers)r.enabled=!local;lastLocal=local;visibilityReady=true;}
        }
        private GameObject Attach(string name,Vector3 offset)
        {
            GameObject asset=FrostboundPack.Instance.EquipmentPrefab(name);if(!asset||!player.Body)return null;
            // Uses the first transform named spine or chest, ignoring case, and falls back to the
            // body's LowerBody.
            Transform parent=player.Body.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>string.Equals(t.name,"spine",StringComparison.OrdinalIgnoreCase)||string.Equals(t.name,"chest",StringComparison.OrdinalIgnoreCase));if(!parent)parent=player.Body.LowerBody;
            if(!parent)return null;GameObject result=UnityEngine.Object.Instantiate(asset,parent,false);result.name="JALTANIX worn "+name;result.transform.localPosition=offset;result.transform.localRotation=Quaternion.identity;
            // Every child takes the body's layer so the worn model is drawn and culled by the same
            // rules as the body.
            foreach(Transform t in result.GetComponentsInChildren<Transform>(true))t.gameObject.layer=player.Body.gameObject.layer;return result;
        }
        /// <summary>
        /// The models are parented to a body bone, not to this component's object, so they have to
        /// be destroyed explicitly.
        /// </summary>
        private void OnDestroy(){if(backpack)UnityEngine.Object.Destroy(backpack);if(vest)UnityEngine.Object.Destroy(vest);}
    }
}
