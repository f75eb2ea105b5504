// Stand-in for Unity's object model (UnityEngine): objects, components and the transform hierarchy.
namespace UnityEngine
{
    public class Object { public string name { get; set; } }
    public class Component : Object { }
    public class Transform : Component { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
}
