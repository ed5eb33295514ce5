// Stand-in for Unity's NavMesh build inputs: NavMeshBuildSource, NavMeshBuildSourceShape and NavMeshBuildSettings
// (UnityEngine.AI), written for this project.
using System;

namespace UnityEngine.AI
{
    /// <summary>
    /// Plain-data NavMesh build inputs: each source's shape, object, transform, area and size, and
    /// a bake's agent and voxel settings.
    /// </summary>
    public enum NavMeshBuildSourceShape
    {
        Mesh,
        Terrain,
        Box,
        Sphere,
        Capsule,
        ModifierBox,
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Matrix4x4 transform { get; set; }
        public int area { get; set; }
        public Vector3 size { get; set; }
        public Component component { get; set; }
    }

    [Serializable]
    public struct NavMeshBuildSettings
    {
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentClimb { get; set; }
        public float agentSlope { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
        public float minRegionArea { get; set; }
        public bool buildHeightMesh { get; set; }
    }
}
