/*
 * Declares read-only boss contracts. A definition extends IContentDefinition with a prefab key,
 * maximum HP, ordered phases that each list their attacks, and a loot table of item ids. A runtime
 * view exposes one encounter's HP, current phase and attack, and the sequence number and start
 * tick of that attack.
 */
using System.Collections.Generic;
using TORTENEX.DLC.JALTANIX.Content;

namespace TORTENEX.DLC.JALTANIX.Bosses
{
    public interface IBossAttack
    {
        string Id { get; }
    }

    public interface IBossLootTable
    {
        IReadOnlyList<string> ItemIds { get; }
    }

    public interface IBossPhase
    {
        string Id { get; }
        IReadOnlyList<IBossAttack> Attacks { get; }
    }

    public interface IBossDefinition : IContentDefinition
    {
        string PrefabKey { get; }
        int MaxHp { get; }
        IReadOnlyList<IBossPhase> Phases { get; }
        IBossLootTable Loot { get; }
    }

    public interface IBossRuntime
    {
        string EncounterId { get; }
        string DefinitionId { get; }
        int Hp { get; }
        int MaxHp { get; }
        string PhaseId { get; }
        string AttackId { get; }
        uint AttackSequence { get; }
        uint AttackStartTick { get; }
    }
}
