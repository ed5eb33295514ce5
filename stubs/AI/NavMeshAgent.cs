// Stand-in for Unity's NavMeshAgent (UnityEngine.AI), written for this project. The agent's settings are kept
// as set; placing it on the NavMesh and path finding belong to a later issue.
using System;

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float baseOffset { get; set; }
        public float height { get; set; }
        public float radius { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;

        public bool isOnNavMesh => throw new NotSupportedException();
        public bool pathPending => throw new NotSupportedException();
        public bool hasPath => throw new NotSupportedException();
        public float remainingDistance => throw new NotSupportedException();
        public Vector3 desiredVelocity => throw new NotSupportedException();
        public Vector3 destination => throw new NotSupportedException();

        public Vector3 nextPosition
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public bool Warp(Vector3 newPosition)
        {
            throw new NotSupportedException();
        }

        public bool SetDestination(Vector3 target)
        {
            throw new NotSupportedException();
        }

        public void ResetPath()
        {
            throw new NotSupportedException();
        }
    }
}
