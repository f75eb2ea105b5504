// Stand-in for Unity's Localization package (UnityEngine.Localization): a reference to a table entry.
namespace UnityEngine.Localization
{
    public class LocalizedString { }
}
