/*
 * Adds an internet radio to each native Radio. Harmony postfixes attach this component when a
 * radio starts on a client, and reapply its settings whenever the game applies volume. Every frame
 * the tuned frequency is matched to the nearest of six stations, and the resulting signal strength
 * drives volume, static and whether a stream is wanted. A coroutine turns the station's tags into
 * an HTTPS MP3 URL through the radio-browser directory, while a background thread reads that
 * stream into fixed-size byte chunks held in a locked queue. The main thread decodes each chunk
 * into a clip through a temp file and alternates two AudioSources, so each chunk starts as the
 * previous one ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
namespace TORTENEX.DLC.JALTANIX.Progression {
    internal sealed class RustwaterInternetRadio : MonoBehaviour
    {
        /// <summary>
        /// Guards _chunks, which the producer thread fills and the main thread drains; every access
        /// goes through this lock.
        /// </summary>
        private object _queueLock = new object();
        private Queue<byte[]> _chunks = new Queue<byte[]>();
        /// <summary>
        /// Each entry holds a frequency, a display name and then tags, which are tried in order
        /// until one resolves.
        /// </summary>
        private static readonly Station[] Stations = new Station[]{new Station(90.5f,"PHONK", "phonk","drift phonk"),new Station(93f,"LOFI", "lofi","lo-fi","chillhop"),new Station(95.5f,"ROCK", "rock","alternative rock"),new Station(100f,"CLOUD RAP", "cloud rap","cloudrap","hip hop"),new Station(104.5f,"TRAP", "trap","trap music"),new Station(106.5f,"DUBSTEP", "dubstep","bass music")};
        /// <summary>
        /// Static, so one resolved URL per tag is shared by every radio; it is cleared wholesale
        /// after any failure so the next lookup queries again.
        /// </summary>
        private static readonly Dictionary<string, Resolved> Cache = new Dictionary<string, Resolved>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// URLs whose stream failed are added here and never removed, so for the rest of the
        /// process both the cache lookup and Resolve skip them.
        /// </summary>
        private static readonly HashSet<string> BadUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These reflected fields may be null; Frequency and ApplyNow check them before use.
        /// </summary>
        private static readonly FieldInfo LocalFrequencyField = AccessTools.Field(typeof(Radio), "_localFrequency");
        private static readonly FieldInfo ChannelsField = AccessTools.Field(typeof(Radio), "_channels");
        private static readonly FieldInfo NoiseField = AccessTools.Field(typeof(Radio), "_noiseSource");
        private static bool _patched;
        private Radio _radio;
        private AudioSource _sourceA;
        private AudioSource _sourceB;
        private AudioSource _active;
        private Coroutine _routine;
        /// <summary>
        /// _wanted is the station index chosen this frame, or -1 for none; _running is the index
        /// the current coroutine was started for.
        /// </summary>
        private int _wanted = -1;
        private int _running = -1;
        private float _strength;

        /// <summary>
        /// The volatile fields are written by one thread and read by the other.
        /// </summary>
        private System.Threading.Thread _producer;
        private volatile bool _producerStop;
        /// <summary>
        /// Bumped by each start and stop; a producer thread compares it with its captured value, so
        /// an old thread's chunks and errors are ignored after a retune.
        /// </summary>
        private volatile int _producerGeneration;
        private volatile string _producerError;
        /// <summary>
        /// Kept so StopProducer can abort a read that is blocking on the network.
        /// </summary>
        private HttpWebRequest _streamRequest;

        /// <summary>
        /// Idempotent: the static flag means a second call patches nothing.
        /// </summary>
        internal static void Start(Harmony harmony)
        {
            if(_patched)return; _patched=true;
            harmony.Patch(AccessTools.Method(typeof(Radio),"OnStartClient"),postfix:new HarmonyMethod(typeof(RustwaterInternetRadio),"AfterRadioStart"));
            harmony.Patch(AccessTools.Method(typeof(Radio),"ApplyVolume"),postfix:new HarmonyMethod(typeof(RustwaterInternetRadio),"AfterRadioVolume"));
        }
        /// <summary>
        /// Adds at most one component per radio and binds it at once.
        /// </summary>
        private static void AfterRadioStart(Radio __instance) { if(!__instance || __instance.GetComponent<RustwaterInternetRadio>()) return; __instance.gameObject.AddComponent<RustwaterInternetRadio>().Bind(__instance); }
        /// <summary>
        /// Reapplies right after the native volume pass, so the native channels stay muted and the
        /// stream volume follows the radio's current setting.
        /// </summary>
        private static void AfterRadioVolume(Radio __instance) { var self=__instance ? __instance.GetComponent<RustwaterInternetRadio>():null; if(self) self.ApplyNow(); }
        /// <summary>
        /// Two sources let the next clip start on one while the other finishes.
        /// </summary>
        private void Bind(Radio radio){_radio=radio;_sourceA=CreateSource();_sourceB=CreateSource();_active=_sourceA;ApplyNow();}
        /// <summary>
        /// Copies mixer group, 3D falloff and effect settings from the first native channel's
        /// source, so the stream sounds placed like the game's radio. Only custom curves that have
        /// keys are copied. It throws if the native channels or their source are missing, which
        /// stops Bind.
        /// </summary>
        private AudioSource CreateSource(){var source=gameObject.AddComponent<AudioSource>();source.playOnAwake=false;source.loop=false;source.volume=0f;var channels=(RadioChannel[])ChannelsField.GetValue(_radio);var template=channels!=null&&channels.Length>0?FaunaPack.Read<AudioSource>(channels[0],"_channelSource"):null;if(!template)throw new InvalidOperationException("Native radio channel audio template missing");source.outputAudioMixerGroup=template.outputAudioMixerGroup;source.spatialBlend=template.spatialBlend;source.dopplerLevel=template.dopplerLevel;source.minDistance=template.minDistance;source.maxDistance=template.maxDistance;source.rolloffMode=template.rolloffMode;source.spread=template.spread;source.priority=template.priority;source.panStereo=template.panStereo;source.reverbZoneMix=template.reverbZoneMix;source.bypassEffects=template.bypassEffects;source.bypassListenerEffects=template.bypassListenerEffects;source.bypassReverbZones=template.bypassReverbZones;source.ignoreListenerVolume=template.ignoreListenerVolume;source.ignoreListenerPause=template.ignoreListenerPause;foreach(AudioSourceCurveType curve in Enum.GetValues(typeof(AudioSourceCurveType))){var value=template.GetCustomCurve(curve);if(value!=null&&value.length>0)source.SetCustomCurve(curve,value);}source.rolloffMode=template.rolloffMode;return source;}
        private void Update(){if(_radio)ApplyNow();}
        /// <summary>
        /// The holder's own client reads the private local frequency; everyone else reads the
        /// radio's _frequency value.
        /// </summary>
        private float Frequency(){return _radio.Holder && _radio.Holder.Owner.IsLocalClient && LocalFrequencyField!=null ? (float)LocalFrequencyField.GetValue(_radio) : _radio._frequency.Value;}
        /// <summary>
        /// Relevant when the local player holds the radio or stands within 32 units of it.
        /// </summary>
        private bool RelevantToLocalPlayer(){var player=Player.LocalPlayer;if(!player)return false;return (_radio.Holder&&_radio.Holder==player)||Vector3.Distance(player.Transform.position,transform.position)<32f;}
        /// <summary>
        /// Strength scales the radio's own _radioVol setting.
        /// </summary>
        private float DesiredVolume(){return Mathf.Clamp01(_strength)*FaunaPack.Read<float>(_radio,"_radioVol");}
        /// <summary>
        /// Runs every frame and after each native volume change. It recomputes signal strength and
        /// the wanted station, mutes the native channels, and starts or stops streaming.
        /// </summary>
        internal void ApplyNow()
        {
            if(!_radio)return;
            if(!_sourceA)_sourceA=CreateSource();
            if(!_sourceB)_sourceB=CreateSource();
            // Ties keep the earlier station, because only a strictly smaller distance replaces the
            // current best.
            float frequency=Frequency();int closest=-1;float delta=999f;for(int i=0;i<Stations.Length;i++){float d=Mathf.Abs(frequency-Stations[i].Frequency);if(d<delta){delta=d;closest=i;}}
            // Full strength within 0.12 of a station, fading linearly to zero over the next 0.7.
            // For example, 93.4 is 0.4 from the 93 station, so 1 - (0.28 / 0.7) gives 0.6.
            _strength=closest<0?0f:Mathf.Clamp01(1f-Mathf.Max(0f,delta-.12f)/.7f);
            if(!RelevantToLocalPlayer()||BossManager.Boss)_strength=0f;
            // Strength must exceed 0.02, which means the frequency is within about 0.806 of a
            // station; otherwise nothing is wanted.
            _wanted=_strength>.02f?closest:-1;
            if(_wanted>=0)
            {
                var channels=ChannelsField==null?null:(RadioChannel[])ChannelsField.GetValue(_radio);
                // Native channels are silenced, and static rises as the signal weakens: at
                // strength 0.6 the noise volume is 0.4 × 0.075 = 0.03.
                if(channels!=null){foreach(var channel in channels)if(channel!=null)channel.SetVol(0f);}var noise=NoiseField==null?null:(AudioSource)NoiseField.GetValue(_radio);if(noise)noise.volume=(1f-_strength)*.075f;
                // StopStream resets _running, so _running must be set after it, before the new
                // coroutine starts.
                if(_routine==null || _running!=_wanted){StopStream();_running=_wanted;_routine=StartCoroutine(ResolveAndStream(_wanted));}
            }
            else if(_routine!=null)StopStream();
            float volume=DesiredVolume();
            if(_sourceA)_sourceA.volume=volume;
            if(_sourceB)_sourceB.volume=volume;
        }
        /// <summary>
        /// Keeps one station playing while it stays wanted. It finds a URL from the cache or
        /// Resolve, streams it, and on failure blacklists the URL and tries again.
        /// </summary>
        private IEnumerator ResolveAndStream(int index)
        {
            var station=Stations[index];
            while(index==_wanted)
            {
                Resolved best=null;
                for(int t=0;t<station.Tags.Length && best==null;t++)
                {
                    Resolved cached;
                    if(Cache.TryGetValue(station.Tags[t],out cached)&&cached!=null&&!BadUrls.Contains(cached.Url))best=cached;
                    if(best==null)
                    {
                        // Resolve reports through the callback, so best is set only after the
                        // yield returns.
                        yield return Resolve(station.Tags[t],r=>best=r);
                        if(best!=null)Cache[station.Tags[t]]=best;
                    }
                }
                // Stops if the player retuned during the network lookup.
                if(index!=_wanted)break;
                if(best==null)
                {
                    Debug.LogWarning("[JALTANIX radio] No HTTPS MP3 station found for "+station.Name);
                    // Waits six real-time seconds before retrying, then clears the cache so every
                    // tag is queried fresh.
                    yield return new WaitForSecondsRealtime(6f);Cache.Clear();
                }
                else
                {
                    Debug.Log("[JALTANIX radio] "+station.Frequency.ToString("0.0")+" "+station.Name+" -> "+best.Name+" [V8 continuous HTTPS MP3]");
                    bool ok=false;
                    // ok comes back true when streaming ended because of a retune, so that case is
                    // never blacklisted.
                    yield return ContinuousStream(best,index,r=>ok=r);
                    if(!ok && index==_wanted)
                    {
                        // The failed URL is excluded from now on, and the short pause keeps the
                        // loop from retrying at once.
                        BadUrls.Add(best.Url);Cache.Clear();Debug.LogWarning("[JALTANIX radio] switching station after stream/decode failure: "+best.Name);yield return new WaitForSecondsRealtime(.5f);
                    }
                }
            }
            // Reached only on normal exit. StopStream clears _routine itself after StopCoroutine.
            _routine=null;
        }

        private IEnumerator Resolve(string tag,Action<Resolved> done)
        {
            // Asks for up to 60 stations with the tag, most clicked first, with broken ones
            // hidden.
            string url="https://de1.api.radio-browser.info/json/stations/bytag/"+UnityWebRequest.EscapeURL(tag)+"?limit=60&hidebroken=true&order=clickcount&reverse=true";
            using(var request=UnityWebRequest.Get(url))
            {
                request.timeout=12;request.SetRequestHeader("User-Agent","TORTENEX-DLC-JALTANIX/0.1 (How to Fish mod)");
                yield return request.SendWebRequest();
                // Any network failure reports null without parsing.
                if(request.result!=UnityWebRequest.Result.Success){done(null);yield break;}
                try
                {
                    var stations=JArray.Parse(request.downloadHandler.text);
                    foreach(var station in stations)
                    {
                        string codec=((string)station["codec"]??"").ToUpperInvariant();
                        string stream=(string)station["url_resolved"]??(string)station["url"];
                        // A missing lastcheckok counts as OK and a missing hls counts as non-HLS.
                        // Only direct HTTPS MP3 URLs not already blacklisted pass.
                        if(((int?)station["lastcheckok"]??1)==1 && ((int?)station["hls"]??0)==0 && codec=="MP3" && !string.IsNullOrWhiteSpace(stream) && stream.StartsWith("https://",StringComparison.OrdinalIgnoreCase) && !BadUrls.Contains(stream))
                        {
                            // The first match in click order wins.
                            done(new Resolved{Url=stream,Codec=codec,Name=(string)station["name"]??tag});yield break;
                        }
                    }
                }
                catch(Exception exception){Debug.LogWarning("[JALTANIX radio] station list parse failed: "+exception.Message);}
            }
            done(null);
        }

        /// <summary>
        /// Reports false on timeout, producer error or decode failure. It reports true when stopped
        /// by a retune.
        /// </summary>
        private IEnumerator ContinuousStream(Resolved station,int index,Action<bool> finished)
        {
            ClearQueue();
            StartProducer(station);
            AudioClip current=null;byte[] raw=null;
            float waitStart=Time.realtimeSinceStartup;
            // Buffers two chunks before playing, giving up after 18 seconds of real time or on any
            // producer error.
            while(index==_wanted && QueueCount()<2)
            {
                if(!string.IsNullOrEmpty(_producerError) || Time.realtimeSinceStartup-waitStart>18f)
                {
                    StopProducer();finished(false);yield break;
                }
                yield return null;
            }
            if(index!=_wanted || !TryTakeChunk(out raw))
            {
                // A retune at this point counts as success, so the URL is not blacklisted.
                StopProducer();finished(index!=_wanted);yield break;
            }
            yield return Decode(raw,clip=>current=clip);
            if(!current)
            {
                StopProducer();finished(false);yield break;
            }
            // The first clip always starts on source A.
            _active=_sourceA;Play(_active,current,station.Name);
            Debug.Log("[JALTANIX radio] V8 buffer lead started; producer remains connected");
            while(index==_wanted)
            {
                byte[] nextRaw=null;AudioClip next=null;
                // Waits for the producer's next chunk. An error breaks out with nextRaw still
                // null.
                while(index==_wanted && !TryTakeChunk(out nextRaw))
                {
                    if(!string.IsNullOrEmpty(_producerError))break;
                    yield return null;
                }
                if(index!=_wanted)break;
                // Null here means the producer reported an error rather than a retune.
                if(nextRaw==null)
                {
                    Debug.LogWarning("[JALTANIX radio] producer ended: "+(_producerError??"unknown error"));
                    StopProducer();StopSources();finished(false);yield break;
                }
                yield return Decode(nextRaw,clip=>next=clip);
                if(!next)
                {
                    Debug.LogWarning("[JALTANIX radio] MP3 buffer decode failed; keeping current clip until retry");
                    // A failed chunk is skipped while the current clip still plays; the loop then
                    // waits for the following chunk.
                    if(_active && _active.isPlaying)continue;
                    StopProducer();StopSources();finished(false);yield break;
                }
                while(index==_wanted && _active && _active.isPlaying && _active.clip && _active.time<_active.clip.length-.045f)yield return null;
                if(index!=_wanted){UnityEngine.Object.Destroy(next);break;}
                // Sources alternate A, B, A, and so on.
                var old=_active;var incoming=old==_sourceA?_sourceB:_sourceA;
                Play(incoming,next,station.Name);_active=incoming;
                // Clears the old source's clip before destroying it, so a later Play on that
                // source does not destroy it a second time.
                if(old){old.Stop();if(old.clip==current)old.clip=null;}
                DestroyClip(current);current=next;nextRaw=null;
            }
            // Reached only when the station was retuned away.
            StopProducer();StopSources();finished(true);
        }
        private void Play(AudioSource source,AudioClip clip,string station)
        {
            if(!source || !clip)return;
            source.Stop();
            // Destroys any leftover clip on this source that is not the one about to play.
            if(source.clip && source.clip!=clip)UnityEngine.Object.Destroy(source.clip);
            source.clip=clip;source.volume=DesiredVolume();source.Play();
            Debug.Log("[JALTANIX radio] PLAY "+station+" length="+clip.length.ToString("0.0")+"s volume="+source.volume.ToString("0.00")+" queued="+QueueCount());
        }

        /// <summary>
        /// Decodes through a file because the clip is loaded by UnityWebRequestMultimedia from a
        /// file URI.
        /// </summary>
        private IEnumerator Decode(byte[] raw,Action<AudioClip> done)
        {
            var mp3=TrimMp3(raw);
            // Rejects chunks that yield no run of at least four valid frames, or under 12,000
            // bytes of them.
            if(mp3==null || mp3.Length<12000){done(null);yield break;}
            // The entity id and tick count keep concurrent radios and successive chunks from
            // sharing a file.
            string path=Path.Combine(Application.temporaryCachePath,"jaltanix_radio_v8_"+GetEntityId()+"_"+DateTime.UtcNow.Ticks+".mp3");
            try{File.WriteAllBytes(path,mp3);}
            catch(Exception e){Debug.LogWarning("[JALTANIX radio] cache write failed: "+e.Message);done(null);yield break;}
            AudioClip clip=null;
            using(var request=UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri,AudioType.MPEG))
            {
                request.timeout=10;yield return request.SendWebRequest();
                if(request.result==UnityWebRequest.Result.Success)
                {
                    try{clip=DownloadHandlerAudioClip.GetContent(request);}
                    catch(Exception e){Debug.LogWarning("[JALTANIX radio] MP3 decode failed: "+e.Message);}
                }
                else Debug.LogWarning("[JALTANIX radio] cached MP3 load failed: "+request.error);
            }
            // The temp file is deleted whether or not decoding worked; failures to delete are
            // ignored.
            try{File.Delete(path);}catch(Exception){}
            done(clip);
        }

        private void StartProducer(Resolved station)
        {
            StopProducer();
            _producerStop=false;_producerError=null;ClearQueue();
            // The new thread captures this value, and any later stop or start makes it stale.
            int generation=++_producerGeneration;
            _producer=new System.Threading.Thread(() => ProducerLoop(station,generation));
            // A background thread does not keep the process alive on exit.
            _producer.IsBackground=true;
            _producer.Name="JALTANIX radio HTTPS producer";
            _producer.Start();
        }
        private void ProducerLoop(Resolved station,int generation)
        {
            HttpWebRequest request=null;
            try
            {
                request=(HttpWebRequest)WebRequest.Create(station.Url);
                // A stop that ran between starting the thread and this point makes the request
                // stale, so the thread exits.
                if(generation!=_producerGeneration)return;
                _streamRequest=request;
                request.Method="GET";request.UserAgent="TORTENEX-DLC-JALTANIX/0.1 (How to Fish mod)";
                // Asks ICY servers not to mix metadata blocks into the audio bytes.
                request.Headers["Icy-MetaData"]="0";
                request.AllowAutoRedirect=true;request.MaximumAutomaticRedirections=4;
                request.Timeout=15000;request.ReadWriteTimeout=15000;request.KeepAlive=true;
                using(var response=(HttpWebResponse)request.GetResponse())
                using(var stream=response.GetResponseStream())
                {
                    if(stream==null)throw new IOException("stream response has no body");
                    byte[] read=new byte[16384];
                    MemoryStream pending=new MemoryStream();
                    // Each chunk is 73,728 bytes; bytes beyond a full chunk stay in pending for
                    // the next one.
                    const int chunkSize=64*1024+8*1024;
                    while(!_producerStop && generation==_producerGeneration)
                    {
                        int n=stream.Read(read,0,read.Length);
                        // A stream that ends is treated as an error, so the main thread will
                        // blacklist the URL.
                        if(n<=0)throw new EndOfStreamException("radio stream ended");
                        pending.Write(read,0,n);
                        while(!_producerStop && generation==_producerGeneration && pending.Length>=chunkSize)
                        {
                            var all=pending.ToArray();
                            var next=new byte[chunkSize];
                            System.Buffer.BlockCopy(all,0,next,0,chunkSize);
                            int rest=all.Length-chunkSize;
                            pending.SetLength(0);
                            if(rest>0)pending.Write(all,chunkSize,rest);
                            while(!_producerStop && generation==_producerGeneration && QueueCount()>=5)System.Threading.Thread.Sleep(15);
                            if(_producerStop || generation!=_producerGeneration)break;
                            lock(_queueLock)_chunks.Enqueue(next);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Exceptions caused by a stop, such as the abort, are not reported.
                if(!_producerStop && generation==_producerGeneration)_producerError=ex.GetType().Name+": "+ex.Message;
            }
            finally
            {
                // Clears the shared request only if no newer producer has replaced it.
                if(generation==_producerGeneration && _streamRequest==request)_streamRequest=null;
            }
        }
        private bool TryTakeChunk(out byte[] chunk)
        {
            lock(_queueLock)
            {
                if(_chunks.Count>0){chunk=_chunks.Dequeue();return true;}
            }
            chunk=null;return false;
        }
        private int QueueCount(){lock(_queueLock)return _chunks.Count;}
        private void ClearQueue(){lock(_queueLock)_chunks.Clear();}
        private void StopProducer()
        {
            // Setting the flag and bumping the generation make any running loop exit and discard
            // its pending output.
            _producerStop=true;_producerGeneration++;
            var request=_streamRequest;
            if(request!=null)
            {
                // Abort unblocks a Read that is waiting on the network.
                try{request.Abort();}catch(Exception){}
            }
            var producer=_producer;
            if(producer!=null && producer.IsAlive)
            {
                // The wait is bounded; a thread still alive afterwards can no longer enqueue,
                // because its generation is stale.
                try{producer.Join(180);}catch(Exception){}
            }
            _producer=null;_streamRequest=null;ClearQueue();
        }

        /// <summary>
        /// Cuts a raw chunk down to whole MPEG frames. It starts where two valid headers follow
        /// each other, searching the first 8,192 bytes, and drops any partial frame at the end.
        /// </summary>
        private static byte[] TrimMp3(byte[] data)
        {
            if(data==null || data.Length<4)return null;
            int first=-1;
            for(int i=0;i<Math.Min(data.Length-4,8192);i++)
            {
                int len=FrameLength(data,i);
                // Requiring a second valid header right after the first rejects stray bytes that
                // merely look like a sync word.
                if(len>0 && i+len+4<=data.Length && FrameLength(data,i+len)>0){first=i;break;}
            }
            if(first<0)return null;
            int pos=first,end=first,frames=0;
            while(pos+4<=data.Length)
            {
                int len=FrameLength(data,pos);
                if(len<=0 || pos+len>data.Length)break;
                pos+=len;end=pos;frames++;
            }
            if(frames<4 || end<=first)return null;
            byte[] clean=new byte[end-first];
            Buffer.BlockCopy(data,first,clean,0,clean.Length);
            return clean;
        }
        /// <summary>
        /// Parses an MPEG audio frame header and returns the frame size in bytes, or 0 when the
        /// header is not valid Layer III.
        /// </summary>
        private static int FrameLength(byte[] b,int p)
        {
            if(p<0 || p+4>b.Length)return 0;
            int h=(b[p]<<24)|(b[p+1]<<16)|(b[p+2]<<8)|b[p+3];
            // All 11 sync bits must be set.
            if((h&0xffe00000)!=0xffe00000)return 0;
            int version=(h>>19)&3,layer=(h>>17)&3,bitrate=(h>>12)&15,sample=(h>>10)&3,pad=(h>>9)&1;
            // Rejects the reserved version, any layer other than Layer III, free and invalid
            // bitrate indexes, and the reserved sample rate.
            if(version==1 || layer!=1 || bitrate==0 || bitrate==15 || sample==3)return 0;
            int[] v1={0,32,40,48,56,64,80,96,112,128,160,192,224,256,320,0};
            int[] v2={0,8,16,24,32,40,48,56,64,80,96,112,128,144,160,0};
            int[] rates={44100,48000,32000};
            // MPEG-2 halves the base sample rate and MPEG-2.5 quarters it.
            int rate=rates[sample];if(version==2)rate/=2;if(version==0)rate/=4;
            int kbps=version==3?v1[bitrate]:v2[bitrate];
            // For example, MPEG-1 at 128 kbps and 44,100 Hz gives 144000 × 128 / 44100 = 417, plus
            // the padding bit.
            return ((version==3?144000:72000)*kbps/rate)+pad;
        }

        private void StopSources()
        {
            foreach(var source in new[]{_sourceA,_sourceB})if(source){source.Stop();if(source.clip){UnityEngine.Object.Destroy(source.clip);source.clip=null;}}
        }
        private static void DestroyClip(AudioClip clip){if(clip)UnityEngine.Object.Destroy(clip);}
        /// <summary>
        /// Stops the network thread first, then the audio, then the coroutine; resetting _running
        /// makes the next wanted station start a new coroutine.
        /// </summary>
        private void StopStream()
        {
            StopProducer();
            StopSources();if(_routine!=null){StopCoroutine(_routine);_routine=null;}_running=-1;
        }
        /// <summary>
        /// Stops streaming only if a coroutine is running.
        /// </summary>
        private void OnDisable(){if(_routine!=null)StopStream();}
        private void OnDestroy(){StopStream();}
        /// <summary>
        /// Tags are tried in the order given.
        /// </summary>
        private sealed class Station{internal readonly float Frequency;internal readonly string Name;internal readonly string[] Tags;internal Station(float frequency,string name,params string[] tags){Frequency=frequency;Name=name;Tags=tags;}}
        private sealed class Resolved{internal string Url;internal string Codec;internal string Name;}
    }
}
