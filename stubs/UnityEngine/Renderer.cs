// Stand-in for Unity's UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, Mesh, Material
// and Shader (engine core), written for this project. Nothing is drawn: the values are kept as set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] bool _enabled = true;
        [SerializeField] Material[] _materials = Array.Empty<Material>();
        bool _instanced;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        internal override bool IsEnabled => _enabled;

        // As Unity's: the first read gives this renderer its own copies of the shared materials.
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _instanced = true;
                    _materials = Array.ConvertAll(_materials, m => m == null ? m : new Material(m));
                }
                return (Material[])_materials.Clone();
            }
            set
            {
                _instanced = true;
                _materials = (Material[])value.Clone();
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh _sharedMesh;
        [SerializeField] bool _updateWhenOffscreen;
        [SerializeField] bool _forceMatrixRecalculationPerRender;

        public Mesh sharedMesh
        {
            get => _sharedMesh;
            set => _sharedMesh = value;
        }

        public bool updateWhenOffscreen
        {
            get => _updateWhenOffscreen;
            set => _updateWhenOffscreen = value;
        }

        public bool forceMatrixRecalculationPerRender
        {
            get => _forceMatrixRecalculationPerRender;
            set => _forceMatrixRecalculationPerRender = value;
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh _sharedMesh;

        public Mesh sharedMesh
        {
            get => _sharedMesh;
            set => _sharedMesh = value;
        }
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        int[] _triangles = Array.Empty<int>();

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = (Vector3[])value.Clone();
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set => _triangles = (int[])value.Clone();
        }

        // Meshes made at run time keep their data readable.
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Fixed at 1 in this stub, unlike Unity, where the count follows the mesh and can be set.
        /// Every triangle index counts as submesh 0, so GetIndexCount accepts only 0 and throws for
        /// any other index.
        /// </summary>
        public int subMeshCount => 1;

        public uint GetIndexCount(int submesh) => submesh == 0 ? (uint)_triangles.Length : throw new IndexOutOfRangeException();

        public Bounds bounds
        {
            get
            {
                if (_vertices.Length == 0)
                {
                    return default;
                }
                var b = new Bounds(_vertices[0], Vector3.zero);
                foreach (Vector3 v in _vertices)
                {
                    b.Encapsulate(v);
                }
                return b;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name + " (Instance)";
            _colors = new Dictionary<string, Color>(source._colors);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Vector4> _globalVectors = new Dictionary<string, Vector4>();

        Shader(string name)
        {
            this.name = name;
        }

        // Shaders are names here: every name is found.
        public static Shader Find(string name) => new Shader(name);

        public static void SetGlobalVector(string name, Vector4 value) => _globalVectors[name] = value;
        public static Vector4 GetGlobalVector(string name) => _globalVectors.TryGetValue(name, out Vector4 v) ? v : default;
    }
}
