// Stand-in for Unity's NavMesh, NavMeshData, NavMeshDataInstance, NavMeshHit and NavMeshBuilder (UnityEngine.AI),
// written for this project. Nothing is voxelized: a NavMeshData's walkable area is the bounds it was last baked
// in, and a query finds the nearest point of the added data's areas.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public class NavMeshData : Object
    {
        // The baked area; none before the first bake.
        internal Bounds? area;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Unity's built-in area names, by index.
        static readonly string[] areaNames = { "Walkable", "Not Walkable", "Jump" };
        static readonly List<NavMeshData> data = new List<NavMeshData>();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            data.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }

        public static int GetAreaFromName(string areaName)
        {
            return Array.IndexOf(areaNames, areaName);
        }

        // The nearest point of the baked areas within maxDistance of the source.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            foreach (NavMeshData d in data)
            {
                if (d.area is not Bounds b)
                {
                    continue;
                }
                Vector3 min = b.min, max = b.max;
                var point = new Vector3(Mathf.Clamp(sourcePosition.x, min.x, max.x), Mathf.Clamp(sourcePosition.y, min.y, max.y),
                    Mathf.Clamp(sourcePosition.z, min.z, max.z));
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    hit.position = point;
                }
            }
            return best <= maxDistance;
        }
    }

    public static class NavMeshBuilder
    {
        // Bakes the data's area: the bounds given (the sources are collected but carry no geometry here).
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.area = localBounds;
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }
    }
}
