namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal static class TempestMusicRules
    {
        internal static string Track(byte id) => id == 163 ? "Crownmaw" : id == 162 ? "Eel" : id == 161 ? "Saw" : id == 160 ? "Ray" : id == 164 ? "Dragon" : null;
        /// <summary>
        /// The Dragon (164) outranks the other encounters, and ordinary fish rank 0.
        /// </summary>
        internal static int Priority(byte id) => id == 164 ? 2 : TempestDefinitions.Encounter(id) ? 1 : 0;
        internal static float Gain(string track) => 1f;
        internal static bool Obsolete(string clip) => TORTENEX.DLC.JALTANIX.Content.Island8.LuminousMusicRules.Obsolete(clip);
    }
}
