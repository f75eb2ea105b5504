/*
 * Content kinds enum and the interface a content definition implements, exposing a string Id and
 * its ContentKind.
 */
namespace TORTENEX.DLC.JALTANIX.Content;

public enum ContentKind { Island, Fish, Item, Weapon, Boss, Quest, FaunaEncounter, Monster, Resource, Bait, Encounter, Creature }
public interface IContentDefinition { string Id { get; } ContentKind Kind { get; } }
