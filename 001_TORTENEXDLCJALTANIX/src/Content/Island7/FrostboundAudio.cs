/*
 * Provides the island's sounds: a wind loop generated once and cached, lookups that map creature
 * IDs and action codes to named clips from the loaded pack, and a factory for preset 3D audio
 * sources. The ambience component builds its source from that factory. It plays the wind loop only
 * while the local player is on the island and scales the volume by the encounter music's ambience
 * gain.
 */
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Island7;
internal static class FrostboundAudio
{
    private static AudioClip wind;
    internal static AudioClip Wind
    {
        get
        {
            if (wind) return wind;
            // Seed 707 makes the noise, and so the clip, the same every time it is built; 176400
            // samples at the 22050 Hz rate given below play for eight seconds.
            float[] data=new float[44100*4]; System.Random rng=new System.Random(707); float filtered=0f;
            // Each sample low-pass filters white noise (97% previous value, 3% new), and a Hann
            // window brings both ends to zero so the loop seam has no jump.
            for(int i=0;i<data.Length;i++){filtered=filtered*.97f+((float)rng.NextDouble()*2f-1f)*.03f;float window=.5f-.5f*Mathf.Cos(i*Mathf.PI*2f/(data.Length-1));data[i]=filtered*window*.8f;}
            wind=(AudioClip)typeof(AudioClip).GetMethod("Create",new[]{typeof(string),typeof(int),typeof(int),typeof(int),typeof(bool)}).Invoke(null,new object[]{"Frostbound authored wind",data.Length,1,22050,false});
            typeof(AudioClip).GetMethod("SetData",new[]{typeof(float[]),typeof(int)}).Invoke(wind,new object[]{data,0});return wind;
        }
    }
    internal static AudioClip Clip(string name)=>FrostboundPack.Instance?.SoundClip(name);
    internal static AudioClip Voice(byte id,bool death=false)=>Clip(id switch{209=>death?"PenguinDeath":"PenguinCall",210=>death?"BearDeath":"BearGrowl",211=>"NarwhalCall",212=>death?"WardenCrack":"WardenRumble",_=>"WyvernRoar"});
    internal static AudioClip Attack(byte id,byte action)=>action==1?Voice(id):id==213&&action==3?Clip("WyvernBreath"):id==213&&(action==2||action==8)?Clip("WyvernWing"):id==212&&action>=4?Clip(action==5?"WardenRumble":"WardenCrack"):action>=4?Voice(id):null;
    internal static AudioSource Source(GameObject owner){var s=owner.AddComponent<AudioSource>();s.playOnAwake=false;s.spatialBlend=1f;s.rolloffMode=AudioRolloffMode.Linear;s.minDistance=6f;s.maxDistance=140f;s.volume=.45f;return s;}
}
internal sealed class FrostboundAmbience:MonoBehaviour
{
    private AudioSource source;
    private void Start(){source=FrostboundAudio.Source(gameObject);source.spatialBlend=0f;source.clip=FrostboundAudio.Wind;source.loop=true;source.volume=.18f;}
    private void Update(){source.volume=.18f*FrostboundEncounterMusic.AmbienceGain;bool inside=Player.LocalPlayer&&FrostboundPack.Instance!=null&&FrostboundPack.Instance.OnIsland(Player.LocalPlayer.Transform.position);if(inside&&!source.isPlaying)source.Play();else if(!inside&&source.isPlaying)source.Stop();}
}
