// Stand-in for Unity's navigation (UnityEngine.AI): the namespace the code imports; no navmesh is baked.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour { }
}
