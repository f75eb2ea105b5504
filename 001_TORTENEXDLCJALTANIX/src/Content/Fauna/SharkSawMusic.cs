/*
 * Plays a local 2D boss track in place of the game's MusicManager music, crossfading it against
 * the manager's private looping and one-shot sources. Create loads the clips, builds a persistent
 * object and installs Harmony prefixes that block the native boss music for bosses 232 and 234 and
 * scale the vanilla loop volume by the local mix. LateUpdate rebinds to the manager every 0.25 s,
 * picks the clip, ramps _mix and sets all volumes. ResetPlayback restores the saved native volumes
 * on scene unload, disable and shutdown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Audio;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
internal sealed class SharkSawMusic : MonoBehaviour
{
/// <summary>
/// Static so the static Harmony prefixes can reach the live component; Shutdown clears it only if
/// it still points here.
/// </summary>
private static SharkSawMusic _instance;

private static readonly FieldInfo ManagerField = AccessTools.Field(typeof(MusicManager),"_instance");
private static readonly FieldInfo LoopField = AccessTools.Field(typeof(MusicManager),"_musicSourceLooping");
private static readonly FieldInfo ShotField = AccessTools.Field(typeof(MusicManager),"_musicSourceOneShot");

private AudioSource _boss;
private AudioSource _loop;
private AudioSource _shot;
private MusicManager _manager;
private Harmony _patch;
/// <summary>
/// Last known native volumes, used as the fade-out base and written back by Restore.
/// </summary>
private float _loopVolume;
private float _shotVolume;
/// <summary>
/// Crossfade weight from 0 to 1; the boss source plays at 0.78 times this.
/// </summary>
private float _mix;
private float _nextBind;
private bool _active;
private AudioClip _sharkClip;
private AudioClip _shrimpClip;
internal bool Encounter;

internal static SharkSawMusic Create(AssetBundle assets)
{
var boss=assets.LoadAsset<AudioClip>("Assets/TORTENEX_DLC_JALTANIX/Fauna/jaltanix_sharksaw_boss.ogg");
if(!boss)throw new InvalidOperationException("Missing jaltanix_sharksaw_boss audio");
var root=new GameObject("JALTANIX SharkSaw local music");
UnityEngine.Object.DontDestroyOnLoad(root);
var music=root.AddComponent<SharkSawMusic>();
_instance=music;
music._boss=root.AddComponent<AudioSource>();
music._boss.playOnAwake=false;
music._boss.clip=boss;
music._boss.loop=true;
music._boss.spatialBlend=0f;
music._boss.volume=0f;
music._sharkClip=boss;
music._shrimpClip=assets.LoadAsset<AudioClip>("Assets/TORTENEX_DLC_JALTANIX/Fauna/jaltanix_colossal_shrimp_boss.ogg");
// Only the shark clip is required; a null shrimp clip makes `wanted` null in LateUpdate, so the
// shrimp track simply never activates.
if(!music._shrimpClip)Debug.LogWarning("[TORTENEX DLC JALTANIX] Dedicated Colossal Shrimp PHONK/DUBSTEP boss track still required. Global playback slot ready.");
music._patch=new Harmony("jaltanix.tortenex.dlc.sharksaw.music");
music._patch.Patch(AccessTools.Method(typeof(MusicManager),"UpdateLoopingVolume"),prefix:new HarmonyMethod(typeof(SharkSawMusic),nameof(LoopVolume)));
music._patch.Patch(AccessTools.Method(typeof(MusicManager),"PlayMusic",new[]{typeof(string),typeof(string),typeof(float),typeof(bool)}),prefix:new HarmonyMethod(typeof(SharkSawMusic),nameof(NativeBossMusic)));
music._patch.Patch(AccessTools.Method(typeof(MusicManager),"StopMusic"),prefix:new HarmonyMethod(typeof(SharkSawMusic),nameof(NativeBossMusic)));
SceneManager.sceneUnloaded+=music.SceneUnloaded;
return music;
}
// SharkSaw and Colossal Shrimp use global music that either targets every player or a missing server room. Keep their visible/audible encounter local.
static bool NativeBossMusic(string clip)
{
// Returning false skips the native call, so only BossFightMini and BossFight1 are blocked and only
// during these two bosses.
if(BossManager.Boss&&(BossManager.Boss.ID==232||BossManager.Boss.ID==234))return clip!="BossFightMini"&&clip!="BossFight1";
return true;
}
// Vanilla sets the private looping source on update, so the prefix must win while the local boss music is active.
static void LoopVolume(MusicManager __instance,ref float to)
{
var self=_instance;
// Only the currently bound manager is touched; the requested volume becomes the new restore
// target, then it is attenuated, e.g. to=0.8 with _mix=0.5 gives 0.4.
if(!self||self._manager!=__instance)return;
self._loopVolume=to;
to*=1f-self._mix;
}
void Bind()
{
var manager=(MusicManager)ManagerField.GetValue(null);
// On a manager change the old sources get their volumes back first, so a replaced manager is not
// left muted.
if(manager==_manager)return;
Restore();
_manager=manager;
_loop=null;
_shot=null;
if(!manager)return;
_loop=(AudioSource)LoopField.GetValue(manager);
_shot=(AudioSource)ShotField.GetValue(manager);
// Routes the boss track through the same mixer group as the native loop.
if(_loop){_loopVolume=_loop.volume;_boss.outputAudioMixerGroup=_loop.outputAudioMixerGroup;}
if(_shot){_shotVolume=_shot.volume;}
}
void LateUpdate()
{
// Unscaled time keeps rebinding and fading running while the game is paused.
if(Time.unscaledTime>=_nextBind){_nextBind=Time.unscaledTime+.25f;Bind();}
var shrimp=BossManager.Boss&&BossManager.Boss.ID==234&&BossManager.Boss._hp.Value>0&&Player.LocalPlayer&&Player.LocalPlayer.Vitals.Health>0;
var wanted=shrimp?_shrimpClip:_sharkClip;
// A clip change stops playback and zeroes the mix, so the new track fades in from silence.
if(_boss.clip!=wanted){_boss.Stop();_boss.clip=wanted;_active=false;_mix=0f;}
var active=(shrimp||Encounter)&&wanted&&_manager&&_loop;
if(active!=_active)
{
_active=active;
Debug.Log("[TORTENEX DLC JALTANIX] "+(shrimp?"Colossal Shrimp":"SharkSaw")+" music "+(_active?"start":"stop")+" (local 2D)");
if(_active&&!_boss.isPlaying)_boss.Play();
}
// Fades in over 0.28 s and out over 1.6 s; at 60 fps the fade-out step is about 0.0167/1.6 ≈
// 0.0104 per frame.
_mix=Mathf.MoveTowards(_mix,_active?1f:0f,Time.unscaledDeltaTime/(_active?.28f:1.6f));
_boss.volume=.78f*_mix;
if(_active)
{
if(_loop)_loop.volume=0f;
if(_shot)_shot.volume=0f;
}
else
{
// While fading out the native sources rise as the boss falls, e.g. _mix 0.25 gives 75% of the
// saved volume.
if(_loop)_loop.volume=_loopVolume*(1f-_mix);
if(_shot)_shot.volume=_shotVolume*(1f-_mix);
}
// Stops the boss source only once it is fully silent.
if(!_active&&_mix==0f&&_boss.isPlaying)_boss.Stop();
}
void Restore()
{
if(_loop)_loop.volume=_loopVolume;
if(_shot)_shot.volume=_shotVolume;
}
void SceneUnloaded(Scene scene)
{
ResetPlayback();
}
void ResetPlayback()
{
Encounter=false;
_active=false;
_mix=0f;
if(_boss)_boss.Stop();
Restore();
}
internal void Shutdown()
{
ResetPlayback();
SceneManager.sceneUnloaded-=SceneUnloaded;
if(_patch!=null){_patch.UnpatchSelf();_patch=null;}
if(_instance==this)_instance=null;
}
void OnDestroy()
{
Shutdown();
}
void OnDisable()
{
ResetPlayback();
}
}
}
