// Stand-in for Unity's NavMeshAgent (UnityEngine.AI), written for this project. Nothing is voxelized: the agent
// is on the NavMesh while inside a baked area, its surface is the top of the Default-layer colliders under it
// (climbing at most StepHeight), and a path is the straight line to the destination.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        const float StepHeight = 1f, Speed = 3.5f;

        // Where the agent stands on the surface; transform and nextPosition are raised by baseOffset.
        [SerializeField] Vector3 _position;
        [SerializeField] Vector3 _destination;
        [SerializeField] bool _hasPath;

        public float baseOffset { get; set; }
        public float height { get; set; }
        public float radius { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;

        public bool isOnNavMesh => enabled && Inside(_position);
        public bool pathPending => false;
        public bool hasPath => _hasPath && isOnNavMesh;
        public Vector3 destination => _destination;
        public float remainingDistance => hasPath ? Vector3.Distance(_position, _destination) : 0f;

        // Toward the destination at the agent's speed.
        public Vector3 desiredVelocity => remainingDistance > 0f ? (_destination - _position).normalized * Speed : Vector3.zero;

        // Setting it moves the agent along the surface to the given point's x and z.
        public Vector3 nextPosition
        {
            get => _position + Vector3.up * baseOffset;
            set => _position = Surface(value, _position.y);
        }

        public bool Warp(Vector3 newPosition)
        {
            _position = Surface(newPosition, newPosition.y);
            _hasPath = false;
            transform.position = nextPosition;
            return isOnNavMesh;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !Inside(target))
            {
                return false;
            }
            _destination = Surface(target, target.y);
            _hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            _hasPath = false;
        }

        static bool Inside(Vector3 point) => NavMesh.SamplePosition(point, out _, 0f, NavMesh.AllAreas);

        // The ground under the point, found from up to StepHeight above the given height.
        static Vector3 Surface(Vector3 point, float fromY)
        {
            var origin = new Vector3(point.x, fromY + StepHeight, point.z);
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 1000f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            return new Vector3(point.x, fromY, point.z);
        }
    }
}
