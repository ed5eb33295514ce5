/*
 * Rebuilds a runtime NavMesh from the chunk objects registered with it. Start fills the build
 * settings from the player size and adds one empty NavMeshData to the NavMesh system. RegistTarget
 * and RemoveTarget change the target list and set a dirty flag. Update starts UpdateNavMeshRoutine
 * when that flag is set and no rebuild is running. The routine gathers mesh and terrain sources
 * from the targets, spreading the work over frames, then updates the NavMesh data asynchronously
 * inside a box around the player.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class ZalvinorNavMeshSurfaceManager : MonoBehaviour
{
    public Transform _playerTransform;
    public List<NavMeshBuildSource> _sources = new List<NavMeshBuildSource>();
    private NavMeshData _navMeshData;
    [SerializeField] public NavMeshBuildSettings _buildSettings;// ビルド設定
    /// <summary>
    /// Start also derives climb height and voxel size from this radius: 0.3 gives 0.1 for both.
    /// </summary>
    [SerializeField] public float _playerRadius = 0.3f;          // プレイヤーの半径
    [SerializeField] public float _playerHeight = 1.6f;          // プレイヤーの身長
    private bool _bakeTargetChanged = false;
    private bool _isUpdating = false;
    private const int SourceCollectionBatchSize = 32;

    private List<GameObject> _bakeTarget = new List<GameObject>();

    void Start()
    {
        _buildSettings.agentRadius = _playerRadius;
        _buildSettings.agentHeight = _playerHeight;
        _buildSettings.agentClimb = _playerRadius / 3f;    // 上がれる段差 (Slope Override)
        _buildSettings.agentSlope = 60f;     // 登れる坂の傾斜度
        _buildSettings.overrideVoxelSize = true;
        _buildSettings.voxelSize = _playerRadius / 3f;     // 計算精度
        _buildSettings.overrideTileSize = true;
        _buildSettings.tileSize = 256;        // メッシュ分割単位 (Advanced Override)
        _buildSettings.minRegionArea = 5f;    // ゴミメッシュの削除
        _buildSettings.buildHeightMesh = true;
        // This one NavMeshData is created and added here and is reused by every later rebuild.
        _navMeshData = new NavMeshData();
        NavMesh.AddNavMeshData(_navMeshData);
    }

    void Update()
    {
        // The flag is cleared before the coroutine starts, so a target change during a rebuild
        // sets it again and causes one more rebuild after this one ends.
        if (_bakeTargetChanged && !_isUpdating)
        {
            _bakeTargetChanged = false;
            _isUpdating = true;
            StartCoroutine(UpdateNavMeshRoutine());
        }
    }

    public void RegistTarget(GameObject chunk)
    {
        // Duplicates are ignored, so registering the same chunk twice does not mark the NavMesh
        // dirty.
        if (!_bakeTarget.Contains(chunk))
        {
            _bakeTarget.Add(chunk);
            _bakeTargetChanged = true;
        }
    }

    public void RemoveTarget(GameObject chunk)
    {
        if (_bakeTarget.Contains(chunk))
        {
            _bakeTarget.Remove(chunk);
            _bakeTargetChanged = true;
        }
    }

    private IEnumerator UpdateNavMeshRoutine()
    {
        try
        {
            int waterLayer = UnityEngine.LayerMask.NameToLayer("Water");
            int walkableArea = NavMesh.GetAreaFromName("Walkable");
            int processedComponents = 0;
            // Works on a copy because targets can be added or removed during the frames this
            // routine yields.
            GameObject[] chunks = _bakeTarget.ToArray();
            _sources.Clear();
            foreach (GameObject chunk in chunks)
            {
                // Destroyed objects compare equal to null under Unity's equality, so released
                // chunks are skipped.
                if (chunk == null)
                {
                    continue;
                }

                foreach (MeshFilter mf in chunk.GetComponentsInChildren<MeshFilter>())
                {
                    // On every 32nd component the routine waits for the next frame and the count
                    // restarts; mesh filters and terrains share this counter.
                    if (++processedComponents >= SourceCollectionBatchSize)
                    {
                        processedComponents = 0;
                        yield return null;
                    }

                    if (mf == null)
                    {
                        continue;
                    }
                    var mesh = mf.sharedMesh;
                    // Objects on the Water layer are left out, and a mesh is used only if it is
                    // CPU-readable, has vertices and has at least one index.
                    if (mf.gameObject.layer != waterLayer &&
                        mesh != null &&
                        mesh.isReadable &&
                        mesh.vertexCount > 0 &&
                        HasTriangles(mesh))
                    {
                        _sources.Add(new NavMeshBuildSource
                        {
                            shape = NavMeshBuildSourceShape.Mesh,
                            sourceObject = mesh,
                            transform = mf.transform.localToWorldMatrix,
                            area = walkableArea,
                            size = mesh.bounds.size,
                            component = mf
                        });
                    }
                }

                foreach (Terrain terrain in chunk.GetComponentsInChildren<Terrain>())
                {
                    if (++processedComponents >= SourceCollectionBatchSize)
                    {
                        processedComponents = 0;
                        yield return null;
                    }

                    if (terrain == null)
                    {
                        continue;
                    }
                    TerrainData td = terrain.terrainData;
                    if (td != null)
                    {
                        _sources.Add(new NavMeshBuildSource
                        {
                            shape = NavMeshBuildSourceShape.Terrain,
                            sourceObject = td,
                            transform = Matrix4x4.TRS(terrain.transform.position,
                            terrain.transform.rotation, Vector3.one),
                            area = walkableArea,
                            size = td.size,
                            component = terrain
                        });
                    }
                }
            }

            // Only a 300 x 100 x 300 box is rebuilt, centered on the player, or on (150, 0, 150)
            // when no player transform is set.
            Vector3 updatePos = _playerTransform == null ? new Vector3(150f, 0f, 150f) : _playerTransform.position;
            AsyncOperation updateOperation = NavMeshBuilder.UpdateNavMeshDataAsync(
            _navMeshData, _buildSettings, _sources,
            new Bounds(updatePos, new Vector3(300f, 100f, 300f)));

            yield return updateOperation;

            Debug.Log("Baked. NavMesh update completed.");
        }
        finally
        {
            // Reset in finally so that an exception while collecting sources does not block every
            // later rebuild.
            _isUpdating = false;
        }
    }

    /// <summary>
    /// True if any submesh has at least one index; a mesh with vertices but no indices gives
    /// nothing to bake.
    /// </summary>
    private static bool HasTriangles(Mesh mesh)
    {
        int subMeshCount = mesh.subMeshCount;
        for (int i = 0; i < subMeshCount; i++)
        {
            if (mesh.GetIndexCount(i) > 0)
            {
                return true;
            }
        }
        return false;
    }
}
