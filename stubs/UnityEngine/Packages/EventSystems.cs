// Stand-in for Unity's UI event system (UnityEngine.EventSystems): the base of every UI component.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}
