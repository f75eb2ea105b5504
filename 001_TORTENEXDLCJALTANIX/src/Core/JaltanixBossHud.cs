/*
 * Draws a custom boss health bar on the game's player canvas for the encounters of the configured
 * theme, and a Harmony prefix on BossUI.ToggleBossUI keeps the native bar hidden for the same boss
 * IDs. Each LateUpdate asks Select for the creature to show, which branches on Theme. The bar is
 * built lazily the first time a creature is found, then its labels, fill width, timer and phase
 * are refreshed every frame. Install must run for the suppression to apply. Configure sets Theme,
 * and Build reads it once to pick the palette and name the root.
 */
using System;
using System.Linq;
using FishNet;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace TORTENEX.DLC.JALTANIX.Core{
sealed class JaltanixBossHud:MonoBehaviour{
 struct Palette{
  internal Color Background,Frame,Fill,Accent,Text;
 }
 static readonly Palette Frostbound=new Palette{Background=new Color(.025f,.07f,.13f,.9f),Frame=new Color(.14f,.29f,.4f),Fill=new Color(.52f,.9f,1f),Accent=new Color(.52f,.84f,.98f,.65f),Text=new Color(.83f,.96f,1f)};
 static readonly Palette Rustwater=new Palette{Background=new Color(.025f,.085f,.105f,.92f),Frame=new Color(.12f,.3f,.33f),Fill=new Color(.32f,.73f,.68f),Accent=new Color(.42f,.78f,.73f,.72f),Text=new Color(.82f,.96f,.92f)};
 static readonly Palette Luminous=new Palette{Background=new Color(.025f,.045f,.1f,.94f),Frame=new Color(.2f,.14f,.33f),Fill=new Color(.12f,.91f,.91f),Accent=new Color(.95f,.28f,.64f,.8f),Text=new Color(.85f,1f,1f)};
 internal JaltanixBossHudTheme Theme{get;private set;}
 GameObject root;Image fill;TextMeshProUGUI type,nameLabel,health,phase,timer;
 /// <summary>
 /// Theme only takes effect at the next Build, which runs only while root is null, so changing it
 /// after the bar exists does not restyle it.
 /// </summary>
 internal void Configure(JaltanixBossHudTheme theme)=>Theme=theme;
 internal static void Install(Harmony h){
  // Prefix on ToggleBossUI: Native forces its `to` argument to false for matching boss IDs, so the
  // native bar is not shown.
  h.Patch(AccessTools.Method(typeof(BossUI),"ToggleBossUI"),prefix:new HarmonyMethod(typeof(JaltanixBossHud),nameof(Native)));
 }
 // Suppresses the native boss bar for encounters this HUD displays.
 static void Native(ref bool to){if(BossManager.Boss && ((BossManager.Boss.ID>=209&&BossManager.Boss.ID<=213)||BossManager.Boss.ID==232||BossManager.Boss.ID==234||((BossManager.Boss.ID>=128&&BossManager.Boss.ID<=131)||TempestDefinitions.Encounter(BossManager.Boss.ID)))) to=false;}
 static RectTransform Rect(string name,Transform parent,Vector2 anchor,Vector2 pos,Vector2 size){
  RectTransform r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);
  r.anchorMin=r.anchorMax=anchor;r.pivot=new Vector2(.5f,.5f);r.anchoredPosition=pos;r.sizeDelta=size;return r;
 }
 static TextMeshProUGUI Text(string name,Transform parent,TMP_FontAsset font,Vector2 pos,Vector2 size,int points,Color color){
  TextMeshProUGUI t=Rect(name,parent,new Vector2(.5f,.5f),pos,size).gameObject.AddComponent<TextMeshProUGUI>();t.font=font;t.fontSize=points;t.alignment=TextAlignmentOptions.Center;t.raycastTarget=false;t.color=color;return t;
 }
 void Build(){
  // Reads the private static _instance through reflection. Without a PlayerUI the HUD is not
  // built, and LateUpdate retries on the next frame.
  PlayerUI ui=(PlayerUI)AccessTools.Field(typeof(PlayerUI),"_instance").GetValue(null);
  if(!ui)return;
  CanvasGroup group=FaunaPack.Read<CanvasGroup>(ui,"_mainCanvas");
  // Borrows the font of the first text under PlayerUI that has one, inactive children included, so
  // the bar matches the game's typeface.
  TextMeshProUGUI source=ui.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(x=>x.font);
  if(!group||!source)return;
  // The Tempest theme reuses the Frostbound palette, and any theme not matched here falls through
  // to Rustwater.
  Palette p=Theme==JaltanixBossHudTheme.Tempest?Frostbound:Theme==JaltanixBossHudTheme.Luminous?Luminous:Theme==JaltanixBossHudTheme.Frostbound?Frostbound:Rustwater;
  // Anchored at the top centre of the main canvas, 74 units down, with a size of 480×88.
  root=Rect(Theme+" bossbar",group.transform,new Vector2(.5f,1f),new Vector2(0,-74),new Vector2(480,88)).gameObject;
  Image bg=root.AddComponent<Image>();bg.color=p.Background;bg.raycastTarget=false;
  type=Text("Encounter type",root.transform,source.font,new Vector2(0,30),new Vector2(430,19),13,p.Text);
  timer=Text("Encounter timer",root.transform,source.font,new Vector2(-176,30),new Vector2(85,19),13,p.Text);
  nameLabel=Text("Creature name",root.transform,source.font,new Vector2(0,9),new Vector2(450,25),21,p.Text);
  RectTransform f=Rect("JALTANIX frame",root.transform,new Vector2(.5f,.5f),new Vector2(0,-16),new Vector2(450,13));
  Image frame=f.gameObject.AddComponent<Image>();frame.color=p.Frame;frame.raycastTarget=false;
  // The fill sits 2 units inside the 450×13 frame, giving 446×9. Its pivot is on the left edge, so
  // shrinking the width in LateUpdate empties the bar from the right.
  fill=Rect("HP fill",f.transform,new Vector2(0,.5f),new Vector2(2,0),new Vector2(446,9)).gameObject.AddComponent<Image>();fill.rectTransform.pivot=new Vector2(0,.5f);fill.color=p.Fill;fill.raycastTarget=false;
  health=Text("HP current max",root.transform,source.font,new Vector2(0,-34),new Vector2(300,17),13,p.Text);
  phase=Text("Phase",root.transform,source.font,new Vector2(173,30),new Vector2(92,19),12,p.Text);
  foreach(int side in new[]{-1,1}){
   RectTransform d=Rect("JALTANIX accent",root.transform,new Vector2(.5f,.5f),new Vector2(side*234,0),new Vector2(3,58));
   Image i=d.gameObject.AddComponent<Image>();i.color=p.Accent;i.raycastTarget=false;
  }
 }
 Creature Select(Player player){
  if(Theme==JaltanixBossHudTheme.Tempest){
   TempestPack pack=TempestPack.Instance;
   if(pack==null||!pack.CurrentScene)return null;
   // Among live actors that are in an encounter with the local player, the one with the highest
   // creature ID wins.
   return TempestActor.Live.Where(a=>a&&a.LocalEncounter(player)).OrderByDescending(a=>a.Creature.ID).FirstOrDefault()?.Creature;
  }
  if(Theme==JaltanixBossHudTheme.Luminous){
   LuminousPack pack=LuminousPack.Instance;
   if(pack==null||!pack.CurrentScene)return null;
   return LuminousActor.Live.Where(a=>a&&a.LocalEncounter(player)).OrderByDescending(a=>a.Creature.ID).FirstOrDefault()?.Creature;
  }
  if(Theme==JaltanixBossHudTheme.Frostbound){
   FrostboundPack pack=FrostboundPack.Instance;
   // Frostbound also requires a started network client before it looks for actors.
   if(pack==null||!pack.Net||!pack.Net.IsClientStarted||!pack.CurrentScene)return null;
   return FrostboundActor.Live.Where(a=>a&&a.LocalEncounter(player)).OrderByDescending(a=>a.Creature.ID).FirstOrDefault()?.Creature;
  }
  FaunaPack faunaPack=FaunaPack.Instance;
  if(faunaPack==null||!faunaPack.CurrentScene)return null;
  Creature c=BossManager.Boss;
  // The fallback shows BossManager.Boss only when its ID is 232 or 234, its hp is above zero and
  // it is not being destroyed.
  return c&&(c.ID==232||c.ID==234)&&c._hp.Value>0&&!c.IsDestroying?c:null;
 }
 // Seconds left on the native boss timer; negative when that timer does not apply to the creature.
 static float NativeEncounterSeconds(Creature creature){
  var tm=InstanceFinder.TimeManager;
  if(tm==null||BossManager.Boss!=creature||BossManager.BossSpawnTick==0)return -1;
  // The tick difference is unsigned, so once the leave tick has passed the int cast turns negative
  // and Max clamps it to 0. Example: leave tick 1000, now 940, rate 30 gives 2 seconds.
  uint now=tm.Tick;return Mathf.Max(0,(int)(BossManager.BossLeavesTick-now)/(float)tm.TickRate);
 }
 void LateUpdate(){
  // A creature is looked up only while a local player exists, has health above zero and the player
  // UI is enabled.
  Player player=global::Player.LocalPlayer;Creature boss=player&&player.Vitals.Health>0&&!PlayerUI.UIDisabled?Select(player):null;
  if(!boss){if(root)root.SetActive(false);return;}if(!root)Build();if(!root)return;root.SetActive(true);
  // The server reads the synced _hp value, while clients use Hp. For example, 650 out of 1000
  // gives a ratio of 0.65, which is phase II (not above 0.65) and a fill width of 289.9.
  int hp=boss.IsServerInitialized?boss._hp.Value:boss.Hp;float ratio=Mathf.Clamp01(hp/(float)boss.MaxHp);
  type.text=boss.ID==213||boss.ID==234||boss.ID==131||boss.ID==164?FrostboundQuests.Text("БОСС","BOSS"):FrostboundQuests.Text("МИНИ-БОСС","MINI-BOSS");nameLabel.text=boss.GetName().ToUpperInvariant();
  health.text=hp.ToString("N0").Replace(",", " ")+" / "+boss.MaxHp.ToString("N0").Replace(",", " ");
  // The timer source is overridden in order: Luminous remaining time, then Tempest remaining time.
  // Only the native timer can yield a negative value.
  float seconds=NativeEncounterSeconds(boss);LuminousActor activeLuminous=boss.GetComponent<LuminousActor>();if(activeLuminous)seconds=activeLuminous.Remaining;TempestActor activeTempest=boss.GetComponent<TempestActor>();if(activeTempest)seconds=activeTempest.Remaining;int s=Mathf.Max(0,Mathf.CeilToInt(seconds));
  // A negative value shows "--:--". Otherwise, for example, 125 seconds shows "02:05".
  timer.text=seconds<0?"--:--":(s/60).ToString("00")+":"+(s%60).ToString("00");
  fill.rectTransform.sizeDelta=new Vector2(446*ratio,9);
  phase.text=boss.ID==213||boss.ID==234||boss.ID==131||boss.ID==164?FrostboundQuests.Text("ФАЗА ","PHASE ")+(ratio>.65f?"I":ratio>.3f?"II":"III"):boss.ID==212&&ratio<=.6f?FrostboundQuests.Text("ФАЗА 2","PHASE 2"):"";
 }
 void OnDisable(){if(root)root.SetActive(false);}
 void OnDestroy(){if(root)Destroy(root);}
}}
