/*
 * Plays boss tracks on the local client during encounters in the current scene and silences the
 * game's native music while they play. Awake loads five named clips, adds its own AudioSource and
 * patches MusicManager so native themes the rules mark obsolete are refused or cleared. Each
 * LateUpdate binds to the current MusicManager's looping and one-shot sources, picks the
 * highest-priority live encounter that involves the local player, and steps a transition that
 * yields the track, its level and whether to suppress native audio. Muted sources are recorded
 * with their earlier mute flags so Restore can undo them when suppression ends or playback resets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9 {
  /// <summary>
  /// A high execution order makes this LateUpdate run after default-order scripts, so its mute and
  /// volume settings are applied last in the frame.
  /// </summary>
  [DefaultExecutionOrder(20000)]
  internal sealed class TempestMusic : MonoBehaviour {
    static TempestMusic instance;
    static readonly FieldInfo ManagerField=AccessTools.Field(typeof(MusicManager),"_instance");
    readonly LuminousMusicTransition transition=new LuminousMusicTransition();
    readonly Dictionary<AudioSource,bool> muted=new Dictionary<AudioSource,bool>();
    readonly Dictionary<string,AudioClip> clips=new Dictionary<string,AudioClip>();
    AudioSource music,nativeLoop,nativeShot; MusicManager manager; Harmony patch; TempestPack pack;
    bool pausedLoop,loopWasPaused;

    void Awake() {
      // Only the first instance is kept, and later ones remove themselves.
      if(instance){Destroy(this);return;} instance=this; pack=TempestPack.Instance;
      foreach(string name in new[]{"Dragon","Ray","Saw","Eel","Crownmaw"}) {
        var clip=pack.Audio(name);
        // A missing clip aborts Awake before the source or the patches are created.
        if(!clip)throw new InvalidOperationException("Missing licensed Island9 music: "+name);
        clips.Add(name,clip);
      }
      music=gameObject.AddComponent<AudioSource>(); music.playOnAwake=false; music.loop=true; music.spatialBlend=0; music.volume=0;
      patch=new Harmony("jaltanix.tortenex.dlc.island9.music");
      patch.Patch(AccessTools.Method(typeof(MusicManager),"PlayMusic",new[]{typeof(string),typeof(string),typeof(float),typeof(bool)}),
        prefix:new HarmonyMethod(typeof(TempestMusic),"NativeTheme"));
      patch.Patch(AccessTools.Method(typeof(MusicManager),"FadeInMusic"),prefix:new HarmonyMethod(typeof(TempestMusic),"NativeFade"));
    }

    static bool NativeTheme(string clip) {
      // Only obsolete themes in the current scene are considered. They are refused while the
      // transition suppresses native audio or while the active boss is an encounter.
      var self=instance; if(!self||!self.pack.CurrentScene||!TempestMusicRules.Obsolete(clip))return true;
      var active=BossManager.Boss; return !self.transition.Suppress && (!active||!TempestDefinitions.Encounter(active.ID));
    }
    static bool NativeFade() {
      var self=instance; if(!self||!self.pack.CurrentScene)return true;
      var target=(AudioClip)AccessTools.Field(typeof(MusicManager),"_targetMusicClip").GetValue(null);
      if(!target || !TempestMusicRules.Obsolete(target.name))return true;
      // Returning false skips FadeInMusic when its target clip is obsolete.
      self.ClearObsolete(); return false;
    }

    void Bind() {
      var current=(MusicManager)ManagerField.GetValue(null);
      // Rebinding happens only for a new manager, and the sources muted under the old one are
      // restored first.
      if(current==manager)return;
      Restore(); manager=current;
      nativeLoop=manager?manager.Read<AudioSource>("_musicSourceLooping"):null;
      nativeShot=manager?manager.Read<AudioSource>("_musicSourceOneShot"):null;
      // The mod's source is routed through the native loop's mixer group.
      if(nativeLoop)music.outputAudioMixerGroup=nativeLoop.outputAudioMixerGroup;
    }
    void ClearObsolete() {
      var target=(AudioClip)AccessTools.Field(typeof(MusicManager),"_targetMusicClip").GetValue(null);
      bool targetObsolete=target && TempestMusicRules.Obsolete(target.name);
      // Nothing changes unless the target clip or the clip on the native loop is obsolete.
      if(!targetObsolete && (!nativeLoop || !nativeLoop.clip || !TempestMusicRules.Obsolete(nativeLoop.clip.name)))return;
      string name=target?target.name:nativeLoop.clip.name;
      if(target && !targetObsolete) {
        // A vanilla track can arrive while this scene's track is still buffered.
        if(nativeLoop){nativeLoop.Stop();nativeLoop.clip=null;pausedLoop=false;}
        return;
      }
      // The manager's static target, intro and outro clips and its playing flags are cleared so
      // the obsolete theme is not resumed.
      foreach(string field in new[]{"_targetMusicClip","_introClip","_outroClip"})
        AccessTools.Field(typeof(MusicManager),field).SetValue(null,null);
      AccessTools.Field(typeof(MusicManager),"_isPlaying").SetValue(null,false);
      AccessTools.Field(typeof(MusicManager),"_replayingSong").SetValue(null,false);
      if(nativeLoop) {
        // LeanTween tweens on the loop's object are cancelled so that no running tween keeps
        // acting on the source after it stops.
        AccessTools.Method(AccessTools.TypeByName("LeanTween"),"cancel",new[]{typeof(GameObject)}).Invoke(null,new object[]{nativeLoop.gameObject});
        nativeLoop.Stop(); nativeLoop.clip=null; pausedLoop=false;
      }
      if(nativeShot)nativeShot.Stop();
      Debug.Log("[JALTANIX Island9 music] removed obsolete native theme "+name+" from MusicManager looping/one-shot sources");
    }
    void Mute(AudioSource source) {
      if(!source || source==music)return;
      // The first mute records the source's original flag, and later calls keep that value.
      if(!muted.ContainsKey(source))muted.Add(source,source.mute);
      source.mute=true;
      // Sources other than the native pair that carry an obsolete clip are stopped as well.
      if(source!=nativeLoop&&source!=nativeShot&&source.clip&&TempestMusicRules.Obsolete(source.clip.name))source.Stop();
    }
    void Suppress() {
      ClearObsolete(); Mute(nativeLoop); Mute(nativeShot);
      if(nativeLoop && nativeLoop.isPlaying) {pausedLoop=true;nativeLoop.Pause();}
      var mixer=nativeLoop?nativeLoop.outputAudioMixerGroup:null;
      // Mutes active sources that carry an obsolete clip, share the native music mixer group or
      // sit under a Radio.
      foreach(var source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude)) {
        if(source==music)continue;
        if((source.clip && TempestMusicRules.Obsolete(source.clip.name))
          ||(mixer && source.outputAudioMixerGroup==mixer)
          ||source.GetComponentInParent<Radio>())Mute(source);
      }
      // Suppress runs every frame while suppressing, so this reapplies the mute to every recorded
      // source.
      foreach(var source in muted.Keys)if(source)source.mute=true;
    }
    void Restore() {
      // Sources destroyed since muting are skipped, and the record is cleared afterward.
      foreach(var item in muted)if(item.Key)item.Key.mute=item.Value;
      muted.Clear();
      if(pausedLoop && nativeLoop)nativeLoop.UnPause();
      pausedLoop=false; loopWasPaused=false;
    }

    void LateUpdate() {
      var local=Player.LocalPlayer;
      // Any of these conditions ends the mod's playback and restores native audio.
      if(pack==null||!pack.CurrentScene||!pack.Net||!pack.Net.IsClientStarted||!local||local.Vitals.Health<=0) {
        ResetPlayback(); return;
      }
      Bind(); if(!nativeLoop) {ResetPlayback();return;}
      // Ties in priority go to the lowest ObjectId, so the same encounter wins from frame to
      // frame.
      var actor=TempestActor.Live.Where(a=>a&&a.LocalEncounter(local))
        .OrderByDescending(a=>TempestMusicRules.Priority(a.Creature.ID)).ThenBy(a=>a.Creature.ObjectId).FirstOrDefault();
      string wanted=actor?TempestMusicRules.Track(actor.Creature.ID):null;
      // Step returns true when the playing track must change.
      bool changed=transition.Step(wanted,Time.unscaledDeltaTime);
      if(transition.Suppress){Suppress();loopWasPaused=true;}
      if(changed) {
        // A null track leaves the clip empty, so nothing plays until a new track arrives.
        music.Stop(); music.clip=transition.Track==null?null:clips[transition.Track];
        if(music.clip){music.Play();Debug.Log("[JALTANIX Island9 music] start "+transition.Track+" encounter="+(actor?actor.Creature.ObjectId:-1));}
      }
      // Volume is 0.7 times the track gain times the fade level, so a gain of 1 at level 0.5 gives
      // 0.35.
      music.volume=0.7f*TempestMusicRules.Gain(transition.Track)*transition.Level;
      // loopWasPaused marks that suppression ran, so Restore runs once when it lifts.
      if(!transition.Suppress && loopWasPaused) {
        Restore(); Debug.Log("[JALTANIX Island9 music] combat ended; native ambience restored once");
      }
    }
    void ResetPlayback() {
      if(music){music.Stop();music.clip=null;}
      transition.Track=null;transition.Level=0;transition.Suppress=false;Restore();
    }
    void OnDisable()=>ResetPlayback();
    void OnDestroy() {
      // Unpatches this Harmony instance, and clears the static only if it still points here.
      ResetPlayback();if(patch!=null)patch.UnpatchSelf(); if(music)Destroy(music); if(instance==this)instance=null;
    }
    /// <summary>
    /// Resets playback before destroying the component, so muted sources come back right away.
    /// </summary>
    internal static void Shutdown() {if(instance){instance.ResetPlayback();Destroy(instance);}}
  }
}
