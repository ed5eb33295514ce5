// Stand-in for Unity's UnityEngine.Terrain and TerrainData (engine core), written for this project.
namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        [SerializeField] TerrainData _terrainData;
        [SerializeField] Material _materialTemplate;

        public TerrainData terrainData
        {
            get => _terrainData;
            set => _terrainData = value;
        }

        public Material materialTemplate
        {
            get => _materialTemplate;
            set => _materialTemplate = value;
        }
    }

    public class TerrainData : Object
    {
        public Vector3 size { get; set; }
    }
}
