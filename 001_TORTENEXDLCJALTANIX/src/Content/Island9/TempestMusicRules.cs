/*
 * Maps encounter creature ids to music track names and priorities: the dragon ranks 2, other
 * encounter ids 1, and all else 0 with no track. Gain is always 1, and obsolete clips follow the
 * Island8 rules.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal static class TempestMusicRules
    {
        internal static string Track(byte id) => id == TempestDefinitions.Crownmaw ? "Crownmaw" : id == TempestDefinitions.Eel ? "Eel" : id == TempestDefinitions.Saw ? "Saw" : id == TempestDefinitions.Ray ? "Ray" : id == TempestDefinitions.Dragon ? "Dragon" : null;
        internal static int Priority(byte id) => id == TempestDefinitions.Dragon ? 2 : TempestDefinitions.Encounter(id) ? 1 : 0;
        internal static float Gain(string track) => 1f;
        internal static bool Obsolete(string clip) => TORTENEX.DLC.JALTANIX.Content.Island8.LuminousMusicRules.Obsolete(clip);
    }
}
