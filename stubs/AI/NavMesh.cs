// Stand-in for Unity's NavMesh, NavMeshData, NavMeshDataInstance, NavMeshHit and NavMeshBuilder (UnityEngine.AI),
// written for this project. The NavMesh data added are kept; baking and queries belong to a later issue.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public class NavMeshData : Object
    {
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

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            throw new NotSupportedException();
        }
    }

    public static class NavMeshBuilder
    {
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            throw new NotSupportedException();
        }
    }
}
