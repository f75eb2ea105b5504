/*
 * Unity component holding a weapon's settings and scene references that emits ejected shell
 * particles, keeping about 32 alive at most; disabling it clears shells still in flight.
 */
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    public sealed class JaltanixWeapon : MonoBehaviour
    {
        public string DefinitionId;
        public string DisplayName;
        public float ReloadSeconds;
        public bool Automatic;
        public Transform Visual;
        public Texture2D Icon;
        public string AudioPrefix;
        public AudioClip ReloadClip;
        public ParticleSystem ShellEjection;
        private ParticleSystem.Particle[] _shellBuffer;
        public Renderer VanillaSkinRenderer;

        public void EjectShell()
        {
            if (ShellEjection == null) return;
            // At the cap, the live shell closest to expiring is dropped before emitting, so 32
            // live shells become 31 and then 32 again.
            if (ShellEjection.particleCount >= 32)
            {
                if (_shellBuffer == null) _shellBuffer = new ParticleSystem.Particle[32];
                int count = ShellEjection.GetParticles(_shellBuffer);
                int oldest = 0;
                for (int i = 1; i < count; i++)
                    if (_shellBuffer[i].remainingLifetime < _shellBuffer[oldest].remainingLifetime) oldest = i;
                // Swapping the last particle into the removed slot keeps the first count-1 entries
                // packed for SetParticles.
                if (count > 0) { _shellBuffer[oldest] = _shellBuffer[count - 1]; ShellEjection.SetParticles(_shellBuffer, count - 1); }
            }
            ShellEjection.Emit(1);
        }

        private void OnDisable()
        {
            if (ShellEjection != null) ShellEjection.Clear(true);
        }
    }
}
