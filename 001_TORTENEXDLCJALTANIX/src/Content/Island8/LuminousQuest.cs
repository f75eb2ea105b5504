/*
 * Stores one quest's NPC id, reward and paired Russian and English texts, and returns the text in
 * the language set by a shared flag.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Island8
{
    internal sealed class LuminousQuest
    {
        internal readonly byte Npc;
        internal readonly int Reward;
        internal readonly string[] Ru;
        internal readonly string[] En;

        internal LuminousQuest(byte npc, int reward, string titleRu, string titleEn, string offerRu, string offerEn,
            string objectiveRu, string objectiveEn, string completeRu, string completeEn)
        {
            Npc = npc;
            Reward = reward;
            // Index order is title 0, offer 1, objective 2, complete 3, in both arrays.
            Ru = new[] { titleRu, offerRu, objectiveRu, completeRu };
            En = new[] { titleEn, offerEn, objectiveEn, completeEn };
        }

        internal string Text(int index)
        {
            // Any index outside 0–3 throws IndexOutOfRangeException.
            return Fauna.FaunaNames.Russian ? Ru[index] : En[index];
        }
    }
}
