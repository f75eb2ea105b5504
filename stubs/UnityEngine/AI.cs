// Stand-in for Unity's navigation (UnityEngine.AI): an agent that holds its settings; no navmesh is baked.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public Vector3 destination { get; set; }
        public bool isOnNavMesh => false;
        public bool hasPath => false;
        public bool SetDestination(Vector3 target) { destination = target; return false; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; return true; }
        public void ResetPath() { }
    }
}
