/*
 * Drives the procedural pose of a weapon's visual model on top of the game's own weapon logic, and
 * adjusts that weapon's muzzle particles through Harmony patches. Initialize runs once and stores
 * the rest pose of each named child. Shot and Inspect only record timestamps, plus the chamber
 * count for Shot. Each LateUpdate turns those timestamps, the equip time and the playing reload
 * clip into eased curves and writes the child transforms as rest pose plus offset, so offsets
 * never build up across frames. ResetPose clears every timer and puts the rest poses back.
 */
using System;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    [DefaultExecutionOrder(-50)]
    public sealed class JaltanixMechanicalVisual : MonoBehaviour
    {
        /// <summary>
        /// The timestamps start at -100 so that, before any event, every elapsed-time curve reads
        /// as already finished; _lastBarrel at -1 makes the first LateUpdate log the barrel.
        /// </summary>
        float _shotAt=-100f,_inspectAt=-100f,_equipAt=-100f;int _lastBarrel=-1;
        Weapon _weapon;Animation _animation;Transform _body,_bolt,_magazine,_cylinder,_hammer,_trigger;
        /// <summary>
        /// These rest poses are captured once in Initialize, and every later write starts from
        /// them; _chamber cycles from 0 to 5.
        /// </summary>
        Vector3 _bodyPos,_boltPos,_magazinePos,_cylinderPos;Quaternion _cylinderRot,_hammerRot,_triggerRot,_magazineRot;int _chamber;bool _initialized;
        /// <summary>
        /// -1 while no reload clip is playing, otherwise the clip's normalized time clamped to
        /// 0..1.
        /// </summary>
        public float ReloadProgress{get;private set;} = -1f;
        /// <summary>
        /// Checked in this order, and the first clip that is playing gives the reload progress.
        /// </summary>
        static readonly string[] ReloadNames={"Reload","ReloadLast"};
        Transform _root;Vector3 _rootPos;Quaternion _rootRot;Player _lastHolder;JaltanixWeapon _marker;AudioSource _reloadAudio;
        bool _wasReloading;Transform _rounds;Transform[] _round;Vector3[] _roundPos;JaltanixHandRig _hands;
        /// <summary>
        /// Awake can run before the marker's Visual is assigned, so Shot, Inspect and LateUpdate
        /// each call Initialize again until it succeeds.
        /// </summary>
        void Awake(){Initialize();}

        /// <summary>
        /// Returns without setting _initialized while the JaltanixWeapon marker or its Visual is
        /// missing, so a later call retries; once it succeeds it never runs again.
        /// </summary>
        void Initialize()
        {
            if(_initialized)return;var marker=GetComponent<JaltanixWeapon>();if(marker==null||marker.Visual==null)return;_weapon=GetComponent<Weapon>();_hands=GetComponent<JaltanixHandRig>();_animation=WeaponPack.Read<Animation>(_weapon,"_anim");var v=marker.Visual;
            _marker=marker;_root=v;_rootPos=v.localPosition;_rootRot=v.localRotation;
            // Only one AudioSource is added, because Initialize does its work once; the volume is
            // 0.65 times the game's volume as read at this moment.
            _reloadAudio=gameObject.AddComponent<AudioSource>();
            _reloadAudio.playOnAwake=false;
            _reloadAudio.clip=marker.ReloadClip;
            _reloadAudio.minDistance=5f;
            _reloadAudio.maxDistance=25f;
            // The AudioManager singleton is read through reflection; when it is null, the mixer
            // group and volume keep their defaults.
            var audio=(AudioManager)AccessTools.Field(typeof(AudioManager),"_instance").GetValue(null);
            if(audio!=null) {
                _reloadAudio.outputAudioMixerGroup=WeaponPack.Read<UnityEngine.Audio.AudioMixerGroup>(audio,"_fxGroup");
                _reloadAudio.volume=0.65f*WeaponPack.Read<float>(audio,"_volume");
            }
            // Body (automatic) or Frame (otherwise) is required, because _bodyPos is read without
            // a null check; the other parts are optional and null-checked on every use.
            _body=v.Find(marker.Automatic?"Body":"Frame");_bolt=v.Find("Bolt");_magazine=v.Find("MagazineVisual");_cylinder=v.Find("Cylinder");_hammer=v.Find("Hammer");_trigger=v.Find("Trigger");
            // Each child under ReloadRounds is one animated round, and its rest position is cached
            // at the same array index.
            _rounds=v.Find(marker.Automatic?"MagazineVisual/ReloadRounds":"Cylinder/ReloadRounds");
            if(_rounds!=null) {
                _round=new Transform[_rounds.childCount];_roundPos=new Vector3[_round.Length];
                for(int i=0;i<_round.Length;i++){_round[i]=_rounds.GetChild(i);_roundPos[i]=_round[i].localPosition;}
            }
            _bodyPos=_body.localPosition;if(_bolt!=null)_boltPos=_bolt.localPosition;
            if(_magazine!=null){_magazinePos=_magazine.localPosition;_magazineRot=_magazine.localRotation;}
            if(_cylinder!=null){_cylinderPos=_cylinder.localPosition;_cylinderRot=_cylinder.localRotation;}
            if(_hammer!=null)_hammerRot=_hammer.localRotation;if(_trigger!=null)_triggerRot=_trigger.localRotation;_initialized=true;
        }

        /// <summary>
        /// Cancels any inspect and stamps the shot time. For ID 242 the bolt snaps back 0.045 at
        /// once. The chamber advances modulo 6, for example from 5 to 0.
        /// </summary>
        public void Shot()
        {
            Initialize();if(!_initialized)return;CancelInspect();_shotAt=Time.time;
            if(_weapon.ID==242 && _bolt!=null) _bolt.localPosition=_boltPos+Vector3.back*0.045f;
            _chamber=(_chamber+1)%6;
        }
        public void Inspect()
        {
            // Inspect starts only for the local holder, when not aiming, not reloading, with no
            // reload queued, and at least 0.2 s after the last shot.
            Initialize();if(!_initialized||_weapon.Holder==null||!_weapon.Holder.Owner.IsLocalClient||_weapon.IsAds||
                WeaponPack.Read<bool>(_weapon,"_holdingAdsInput")||
                WeaponPack.Read<bool>(_weapon,"_isReloading")||
                WeaponPack.Read<bool>(_weapon,"_queueReload")||
                Time.time-_shotAt<0.2f)return;
            // An inspect that is still running is not restarted; ResetPose then clears _inspectAt,
            // so the new timestamp must be set after it.
            if(_inspectAt>=0f&&Time.time-_inspectAt<InspectDuration)return;
            ResetPose();
            _inspectAt=Time.time;
        }
        public void CancelInspect()
        {
            // Does nothing when no inspect is active, so calling it every frame does not reset the
            // pose each time.
            if(_inspectAt<0f)return;
            _inspectAt=-100f;
            ResetPose();
        }

        void LateUpdate()
        {
            Initialize();if(!_initialized)return;
            // On a holder change the pose resets, the equip timer restarts, and the equip sound
            // plays only when the new holder is not null.
            if(_weapon.Holder!=_lastHolder)
            {
                ResetPose();
                _lastHolder=_weapon.Holder;
                if(_lastHolder){_equipAt=Time.time;AudioManager.PlayPlayerClip(_marker.AudioPrefix+"_Equip",_lastHolder,false,AudioDistance.Attachment,0.6f,0.1f);}
            }
            // With no holder the model is held at rest every frame.
            if(_weapon.Holder==null){ResetPose();return;}
            if(_lastBarrel!=_weapon.Attachments.BarrelAttachment)
            {
                _lastBarrel=_weapon.Attachments.BarrelAttachment;
                WeaponPack.LogSelectedBarrel(_weapon,_lastBarrel);
            }
            if(_weapon.IsAds||WeaponPack.Read<bool>(_weapon,"_holdingAdsInput")||
               WeaponPack.Read<bool>(_weapon,"_isReloading")||
               WeaponPack.Read<bool>(_weapon,"_queueReload"))CancelInspect();
            // s is the shot progress over 0.085 s for ID 242 and 0.14 s otherwise. For 242, k
            // eases from 1 down to 0; for the others it rises and falls. Example: 0.07 s after a
            // shot on a non-242 weapon gives s=0.5 and k=1.
            float s=Mathf.Clamp01((Time.time-_shotAt)/(_weapon.ID==242?0.085f:0.14f));
            float k=_weapon.ID==242?Mathf.Cos(s*Mathf.PI*.5f):Mathf.Sin(s*Mathf.PI);
            float reload=-1f;
            if(WeaponPack.Read<bool>(_weapon,"_isReloading")&&_animation!=null)
            {
                foreach(var name in ReloadNames)if(_animation.IsPlaying(name)&&_animation[name]!=null)
                {reload=Mathf.Clamp01(_animation[name].normalizedTime);break;}
            }
            ReloadProgress=reload;
            // Fades in over the first 18% of the reload and out between 82% and 98%; for example
            // reload 0.09 gives SmoothStep(0.5)=0.5.
            float reloadAlpha=reload<0f?0f:Mathf.SmoothStep(0f,1f,reload/.18f)*(1f-Mathf.SmoothStep(0f,1f,(reload-.82f)/.16f));
            // The sound starts on the first reload frame and is seeked to the current progress, so
            // a reload picked up partway through plays from the matching point; it is 2D for the
            // local holder and 3D for everyone else.
            if(reload>=0f&&!_wasReloading&&_marker.ReloadClip)
            {
                _reloadAudio.spatialBlend=_weapon.Holder.Owner.IsLocalClient?0f:1f;
                _reloadAudio.time=Mathf.Min(reload*_marker.ReloadSeconds,_marker.ReloadClip.length-.01f);
                _reloadAudio.Play();
            }
            if(reload<0f&&_wasReloading)_reloadAudio.Stop();
            _wasReloading=reload>=0f;
            // With no inspect, insp is huge and alpha is 0. Otherwise alpha fades in over the
            // first 24% of the inspect and out over the last 28%.
            float insp=(Time.time-_inspectAt)/InspectDuration;
            float alpha=insp>=1f?0f:Mathf.SmoothStep(0f,1f,insp/.24f)*(1f-Mathf.SmoothStep(0f,1f,(insp-.72f)/.28f));
            // IDs 240 and 241 replace the generic inspect pose with their own scripted one.
            bool stockWindow=(_weapon.ID==240||_weapon.ID==241)&&_inspectAt>=0f&&insp<1f;
            // The equip lift eases out over 0.38 s and is removed while aiming.
            float equip=1f-Mathf.SmoothStep(0f,1f,(Time.time-_equipAt)/.38f);
            if(_weapon.IsAds)equip=0f;
            // Equip, recoil, inspect and reload offsets are summed in the root's rest frame.
            _root.localPosition=_rootPos+_rootRot*new Vector3(-.015f*alpha-.025f*reloadAlpha,-.055f*equip-.055f*reloadAlpha,-.018f*alpha-.004f*k-.025f*reloadAlpha);
            _root.localRotation=_rootRot*Quaternion.Euler(18f*equip-2f*k+(_marker.Automatic?14:24)*reloadAlpha,(_marker.Automatic?-24:-34)*alpha+(_marker.Automatic?-18:-32)*reloadAlpha,(_marker.Automatic?28:42)*reloadAlpha+24f*alpha);
            if(stockWindow)
            {
                float raise=InspectWindow(insp,0,.18f,.73f,1);
                float lower=InspectWindow(insp,.46f,.6f,.76f,.92f);
                bool barracuda=_weapon.ID==240;
                var rot=barracuda?new Vector3(-9f*raise+5f*lower,-27f*raise+43f*lower,30f*raise-44f*lower):new Vector3(-13f*raise+6f*lower,-32f*raise+18f*lower,38f*raise-17f*lower);
                var offset=barracuda?new Vector3(-.018f,.016f,-.028f):new Vector3(-.022f,.022f,-.018f);
                // Overwrites the root pose written just above for the whole scripted inspect.
                _root.localPosition=_rootPos+_rootRot*(offset*raise);_root.localRotation=_rootRot*Quaternion.Euler(rot);
            }
            if(_weapon.ID==242){_root.localPosition=_rootPos;_root.localRotation=_rootRot;}
            // While reloading with a hand rig, the root is placed in world space through the sway
            // transform and the rig's gun transform, so the gun follows the hands and the local
            // offsets from above are applied inside that space.
            if(_weapon.ID!=242&&reload>=0f&&_hands!=null)
            {
                var sway=_weapon.SwayTransform;
                var local=_root.localPosition;var localRot=_root.localRotation;
                _root.position=sway.TransformPoint(_hands.GunInSway.MultiplyPoint3x4(local));
                _root.rotation=sway.rotation*_hands.GunRotationInSway*localRot;
            }
            _body.localPosition=_bodyPos+Vector3.back*(_weapon.ID==242?0f:.003f*k);
            // A single sine hump between 78% and 95% of the reload racks the bolt.
            float reloadBolt=reload<0?0:Mathf.Sin(Mathf.Clamp01((reload-.78f)/.17f)*Mathf.PI);
            if(_bolt!=null)_bolt.localPosition=_boltPos+Vector3.back*(.045f*k+.05f*reloadBolt+.012f*alpha*Mathf.Sin(Mathf.Clamp01(insp)*Mathf.PI));
            if(stockWindow&&_weapon.ID==240&&_bolt!=null)_bolt.localPosition=_boltPos+Vector3.back*(.022f*InspectWindow(insp,.25f,.32f,.39f,.45f));
            // The magazine wobbles through three full sine cycles over the reload, scaled by
            // reloadAlpha.
            if(_magazine!=null)_magazine.localPosition=_magazinePos+Vector3.back*(.006f*reloadAlpha*Mathf.Sin(Mathf.Max(0,reload)*Mathf.PI*6f));
            if(_weapon.ID==242&&_magazine!=null)
            {
                // For ID 242 the magazine drops 0.16 down and 0.035 back, easing out between 8%
                // and 28% of the reload and back in between 48% and 71%.
                float drop=reload<0?0:Mathf.SmoothStep(0f,1f,(reload-.08f)/.2f)*(1f-Mathf.SmoothStep(0f,1f,(reload-.48f)/.23f));
                _magazine.localPosition=_magazinePos+new Vector3(0,-.16f,-.035f)*drop;
                _magazine.localRotation=_magazineRot*Quaternion.Euler(-18f*drop,0,0);
            }
            if(_hammer!=null)_hammer.localRotation=_hammerRot*Quaternion.Euler(-32f*k,0,0);
            if(_trigger!=null)_trigger.localRotation=_triggerRot*Quaternion.Euler(-12f*k,0,0);
            if(_cylinder!=null)
            {
                // The cylinder needs a MeshFilter with a mesh; its swing-out distance is 1.15
                // times the mesh width.
                var b=_cylinder.GetComponent<MeshFilter>().sharedMesh.bounds;
                float swing=Mathf.Max(reloadAlpha,.28f*alpha);_cylinder.localPosition=_cylinderPos+Vector3.left*(b.size.x*1.15f*swing);
                // _chamber has already advanced when a shot fires, so the angle turns from the old
                // chamber to the new one: with chamber 3 it goes from 120° at s=0 to 180° at s=1.
                _cylinder.localRotation=_cylinderRot*Quaternion.Euler(0,-20f*swing,(_chamber-(1-s))*60f+12f*alpha);
                if(stockWindow&&_weapon.ID==241)
                {
                    float roll=InspectWindow(insp,.18f,.3f,.66f,.78f);
                    // ID 241 spins the cylinder a full turn between 34% and 61% of the inspect.
                    float step=360f*Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.34f,.61f,insp));
                    _cylinder.localPosition=_cylinderPos+Vector3.left*(b.size.x*.85f*roll);
                    _cylinder.localRotation=_cylinderRot*Quaternion.Euler(0,-15f*roll,_chamber*60+step);
                }
            }
            UpdateRounds(reload);
        }

        void UpdateRounds(float reload)
        {
            // Rounds show between 20% and 78% of the reload; for a non-automatic weapon they are
            // hidden between 35% and 40%.
            if(_rounds==null)return;bool show=reload>=.2f&&reload<.78f&&(_marker.Automatic||reload<.35f||reload>=.4f);
            _rounds.gameObject.SetActive(show);if(!show)return;
            for(int i=0;i<_round.Length;i++)
            {
                if(_marker.Automatic)
                {
                    // Every round shares one phase that repeats six times across the window,
                    // sliding forward from 0.055 back with a 0.035 dip.
                    float p=Mathf.Repeat((reload-.2f)/.58f*6f,1f);
                    _round[i].localPosition=_roundPos[i]+Vector3.back*(.055f*(1-p))+Vector3.down*(.035f*Mathf.Sin(p*Mathf.PI));
                }
                else
                {
                    bool load=reload<.35f;
                    // The load phase moves all rounds together to 0.07 back and 0.05 down. After
                    // 0.4, round i returns to rest over 0.09, starting 0.045·i later, so round 0
                    // runs from 0.40 to 0.49.
                    float p=load?Mathf.Clamp01((reload-.2f)/.15f):1f-Mathf.SmoothStep(0,1,(reload-.4f-i*.045f)/.09f);
                    _round[i].localPosition=_roundPos[i]+Vector3.back*(.07f*p)+(load?Vector3.down*(.05f*p*p):Vector3.zero);
                }
            }
        }
        /// <summary>
        /// Inspect length in seconds, chosen by weapon ID, with 3.1 as the default.
        /// </summary>
        float InspectDuration{get{
            if(_weapon!=null&&_weapon.ID==240)return 3.8f;
            if(_weapon!=null&&_weapon.ID==241)return 4.2f;
            return 3.1f;}}
        /// <summary>
        /// Eases from 0 to 1 between start and raised, holds, then eases back to 0 between lower
        /// and end; for example (0,.18,.73,1) at t=0.5 gives 1.
        /// </summary>
        static float InspectWindow(float t,float start,float raised,float lower,float end)
        {
            return Mathf.SmoothStep(0,1,Mathf.InverseLerp(start,raised,t))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(lower,end,t)));
        }
        /// <summary>
        /// The cylinder keeps its current chamber angle so it does not snap back to chamber 0.
        /// Magazine rotation is restored only for ID 242, because that is the only weapon that
        /// rotates it.
        /// </summary>
        public void ResetPose() {
            if(!_initialized)return;_shotAt=-100f;
            if(_reloadAudio!=null)_reloadAudio.Stop();_wasReloading=false;ReloadProgress=-1f;
            if(_rounds!=null)_rounds.gameObject.SetActive(false);_inspectAt=-100f;_equipAt=-100f;
            _root.localPosition=_rootPos;_root.localRotation=_rootRot;
            _body.localPosition=_bodyPos;if(_bolt!=null)_bolt.localPosition=_boltPos;
            if(_magazine!=null)_magazine.localPosition=_magazinePos;
            if(_weapon.ID==242&&_magazine!=null)_magazine.localRotation=_magazineRot;
            if(_hammer!=null)_hammer.localRotation=_hammerRot;if(_trigger!=null)_trigger.localRotation=_triggerRot;
            if(_cylinder!=null){_cylinder.localPosition=_cylinderPos;_cylinder.localRotation=_cylinderRot*Quaternion.Euler(0,0,_chamber*60);}
        }
        /// <summary>
        /// Clearing the holder and barrel means re-enabling replays the equip sound and logs the
        /// barrel again.
        /// </summary>
        void OnDisable(){ResetPose();_lastHolder=null;_lastBarrel=-1;}
    }

    /// <summary>
    /// Install adds a prefix to Weapon.ShootEffects and a postfix to Attachments.OnBarrelChange.
    /// </summary>
    internal static class JaltanixMuzzleEffects
    {
        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(Weapon),"ShootEffects"),prefix:new HarmonyMethod(typeof(JaltanixMuzzleEffects),nameof(Before)));
            h.Patch(AccessTools.Method(typeof(Attachments),"OnBarrelChange"),postfix:new HarmonyMethod(typeof(JaltanixMuzzleEffects),nameof(Clear)));
        }
        /// <summary>
        /// Covers IDs 240–246. A weapon whose holder is the local client is accepted only for calls
        /// marked local; unheld or remotely held weapons are always accepted.
        /// </summary>
        static bool Accepted(Weapon w,bool local)=>w&&w.ID>=240&&w.ID<=246&&(w.Holder==null||!w.Holder.Owner.IsLocalClient||local);
        static void Before(Weapon __instance,bool fromLocal)
        {
            if(!Accepted(__instance,fromLocal))return;
            // The prefix returns void, so the original ShootEffects still runs after the particle
            // has been stopped and cleared.
            var r=__instance.Attachments.FireParticle;if(r)r.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        static void Clear(Attachments __instance)
        {
            if(!__instance.Weapon||__instance.Weapon.ID<240||__instance.Weapon.ID>246)return;
            // Runs after a barrel change and stops and clears the particle of every barrel on the
            // list, not only the selected one.
            foreach(var b in WeaponPack.Read<System.Collections.Generic.List<BarrelAttachment>>(__instance,"_barrelAttachments"))
                if(b.FireParticle)b.FireParticle.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        /// <summary>
        /// Reparents the barrel's particle to presentationOrigin, or to FirePoint when none is
        /// given, with zero local offset and its own scale kept. It throws when the particle or its
        /// renderer is missing, and renderers must be non-empty for the layer copy.
        /// </summary>
        internal static void Bind(Weapon w,BarrelAttachment barrel,System.Collections.Generic.List<Renderer> renderers,
            Transform presentationOrigin=null)
        {
            var r=barrel.FireParticle;
            if(!r)throw new InvalidOperationException("Vanilla muzzle effect missing for JALTANIX weapon "+w.ID);
            r.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var scale=r.transform.localScale;
            r.transform.SetParent(presentationOrigin?presentationOrigin:barrel.FirePoint,false);
            r.transform.localPosition=Vector3.zero;r.transform.localRotation=Quaternion.identity;r.transform.localScale=scale;
            r.gameObject.SetActive(true);
            var s=r.GetComponent<ParticleSystemRenderer>();
            if(!s)throw new InvalidOperationException("Vanilla muzzle renderer missing for JALTANIX weapon "+w.ID);
            s.enabled=true;s.gameObject.layer=renderers[0].gameObject.layer;
            // The Contains check stops repeated binds from adding the renderer twice.
            if(!renderers.Contains(s))renderers.Add(s);
        }
    }
}
