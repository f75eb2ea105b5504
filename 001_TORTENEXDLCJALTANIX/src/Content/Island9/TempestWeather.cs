/*
 * Draws the island's storm sky and plays its sound: 96 hand-placed cloud particles, a periodic
 * lightning line, and wind and thunder audio. Start builds a soft round cloud texture, a particle
 * system with emission off, a ten-point LineRenderer and a generated thunder clip. Update rewrites
 * every particle each frame and runs a 31-second cycle in which a new bolt is placed, flashed and
 * followed by thunder. Nothing updates until the pack reports its scene is current. OnDestroy
 * releases the generated material, texture and clip.
 */
using System;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal sealed class TempestWeather : MonoBehaviour
    {
        private ParticleSystem clouds;
        private Material cloudMat, boltMat;
        private Texture2D cloudTexture;
        private LineRenderer bolt;
        private AudioSource wind, thunder;
        private AudioClip rumble;
        private TempestPack pack;
        private readonly ParticleSystem.Particle[] front = new ParticleSystem.Particle[96];
        private int lastCycle = -1;
        private float nextThunder = -1f;
        private bool sounded;
        /// <summary>
        /// Steps up by 1.7 each 31-second cycle, the same cycle length Update uses for lightning.
        /// </summary>
        internal static float SchoolTurn => Mathf.Floor(Time.time / 31f) * 1.7f;

        private void Start()
        {
            pack = TempestPack.Instance;
            cloudTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // dx and dy map pixel centres to -1..1. Alpha is the square of 1 - d, so it is
                    // zero outside the circle and highest at the centre, scaled by Perlin noise
                    // between 0.65 and 1.
                    float dx = (x - 31.5f) / 31.5f, dy = (y - 31.5f) / 31.5f;
                    float d = dx * dx + dy * dy;
                    float noise = 0.65f + 0.35f * Mathf.PerlinNoise(x * 0.12f, y * 0.12f);
                    pixels[y * 64 + x] = new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1f - d), 2f) * noise);
                }
            cloudTexture.SetPixels(pixels); cloudTexture.Apply();
            cloudMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = cloudTexture };
            var go = new GameObject("Moving storm fronts and Crown vortex");
            go.transform.SetParent(transform, false);
            // Stopped and with emission disabled, the system shows only the particles written by
            // SetParticles.
            clouds = go.AddComponent<ParticleSystem>(); clouds.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = clouds.main; main.maxParticles = 96; main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = clouds.emission; emission.enabled = false;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = cloudMat;
            // The first 64 particles are large dark storm fronts and the last 32 smaller, lighter
            // vortex puffs; a 100000-second lifetime keeps them alive.
            for (int i = 0; i < 96; i++) { front[i].startLifetime = front[i].remainingLifetime = 100000f; front[i].startSize = i < 64 ? 100f : 48f; front[i].startColor = i < 64 ? new Color(0.12f, .17f, .23f, .65f) : new Color(0.2f, .26f, .34f, .5f); }

            go = new GameObject("Distant sea lightning"); go.transform.SetParent(transform, false);
            bolt = go.AddComponent<LineRenderer>(); bolt.useWorldSpace = true; bolt.widthMultiplier = 1.2f; bolt.positionCount = 10; bolt.enabled = false;
            boltMat = new Material(Shader.Find("Sprites/Default")); boltMat.color = new Color(.62f, .69f, 1f, .8f); bolt.sharedMaterial = boltMat;
            wind = Island7.FrostboundAudio.Source(gameObject); wind.spatialBlend = 0; wind.clip = Island7.FrostboundAudio.Wind; wind.loop = true; wind.volume = .25f; wind.Play();
            thunder = Island7.FrostboundAudio.Source(gameObject); thunder.spatialBlend = 0; thunder.volume = .32f;
            rumble = ThunderClip();
        }
        private AudioClip ThunderClip()
        {
            // Four seconds of mono audio at 22050 Hz; the fixed seed 901 makes the noise identical
            // on every run.
            const int n = 22050 * 4; float[] samples = new float[n]; var random = new System.Random(901); float hold = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / 22050f;
                // A one-pole low-pass over white noise turns hiss into a low rumble.
                hold = hold * 0.985f + ((float)random.NextDouble() * 2 - 1) * 0.015f;
                // Rises linearly to full volume over the first 1/30 second, then decays
                // exponentially.
                float envelope = Mathf.Min(t * 30, 1) * Mathf.Exp(-t * .95f);
                samples[i] = (hold * 3.6f + Mathf.Sin(t * 220 + t * t * 4) * .035f) * envelope;
            }
            // AudioClip.Create and SetData are looked up by reflection using their five-argument
            // and two-argument signatures.
            var clip = (AudioClip)typeof(AudioClip).GetMethod("Create", new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) }).Invoke(null, new object[] { "Tempest distant thunder effect", n, 1, 22050, false });
            typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) }).Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
        private void Update()
        {
            if (!clouds || !pack.CurrentScene) return;
            float now = Time.time;
            for (int i = 0; i < 96; i++)
            {
                if (i < 64)
                {
                    // Fronts form an 8 by 8 grid spaced 110 apart around the island; e.g. i = 9 is
                    // column 1, row 1, giving x = -275 plus a slow sway of up to 70, and z = -275.
                    float x = (i % 8 - 3.5f) * 110f + Mathf.Sin(now * .015f) * 70f;
                    float z = (i / 8 - 3.5f) * 110f;
                    front[i].position = pack.Island.position + new Vector3(x, 172f + Mathf.Sin(i * 3.2f) * 12f, z);
                }
                else
                {
                    // The 32 vortex puffs are spaced pi/16 apart on a slowly turning circle. i % 4
                    // sets the radius (52 to 103) and the height (95 to 122) above DragonsCrown.
                    float a = (i - 64) * Mathf.PI / 16f + now * .025f;
                    float r = 52 + (i % 4) * 17;
                    front[i].position = pack.Position("DragonsCrown") + new Vector3(Mathf.Sin(a) * r, 95 + (i % 4) * 9, Mathf.Cos(a) * r);
                }
                // Lifetime is reset each frame so the particles never expire.
                front[i].remainingLifetime = 100000f;
                front[i].rotation = i * 37 + now * .3f;
            }
            clouds.SetParticles(front, front.Length);
            var local = Player.LocalPlayer;
            // Within 52 units of the Hub counts as indoors, which quiets the wind and the thunder.
            bool indoor = local && Vector3.Distance(local.Transform.position, pack.Position("Hub")) < 52f;
            wind.volume = indoor ? .07f : .2f + .08f * Mathf.Sin(now * .04f);
            // cycle changes every 31 seconds, and phase is the time into the current one.
            int cycle = Mathf.FloorToInt(now / 31f); float phase = now % 31f;
            if (cycle != lastCycle)
            {
                // A new cycle rearms thunder 1.6 seconds later and places the bolt 420 units from
                // the island, in a direction that turns with the cycle. Its ten points descend
                // from 220 to 4.
                lastCycle = cycle; sounded = false; nextThunder = now + 1.6f;
                var origin = pack.Island.position + new Vector3(Mathf.Sin(cycle * 2.3f) * 420f, 0, Mathf.Cos(cycle * 2.3f) * 420f);
                for (int i = 0; i < 10; i++) bolt.SetPosition(i, origin + new Vector3(Mathf.Sin(i * 17 + cycle) * 8, 220 - i * 24, Mathf.Sin(i * 3) * 7));
            }
            // The bolt flashes twice per cycle: during the first 0.18 seconds, and again between
            // 0.3 and 0.38.
            bolt.enabled = phase < 0.18f || (phase > 0.3f && phase < 0.38f);
            // sounded limits thunder to one clap per cycle.
            if (!sounded && now >= nextThunder) { sounded = true; thunder.PlayOneShot(rumble, indoor ? 0.3f : 1f); }
        }
        private void OnDestroy()
        {
            if (cloudMat) Destroy(cloudMat);
            if (boltMat) Destroy(boltMat);
            if (cloudTexture) Destroy(cloudTexture);
            if (rumble) Destroy(rumble);
        }
    }
}
