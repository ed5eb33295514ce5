/*
 * Streams a grid of map chunks around the player from Addressables. Update turns the player's x/z
 * position into a grid cell. Whenever that cell changes, UpdateChunks works out the square of
 * cells within viewDistance, starts LoadChunkAsync for each cell that is neither loaded nor
 * loading, and releases loaded chunks that fall outside the square. Loaded instances are tracked
 * under a "gx_gz" key and handed to the NavMesh surface manager on the same GameObject, which is
 * also told when they are removed. LoadChunk must run first so that Addressables is initialized
 * and its location ids are rewritten.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class ZalvinorMapStreamingManager : MonoBehaviour
{
    /// <summary>
    /// World units per grid cell along x and z; with 100, x = 250 falls in cell 2 and x = -30 in
    /// cell -1, because FloorToInt rounds toward negative infinity.
    /// </summary>
    public float chunkSize = 100f;
    /// <summary>
    /// Cells loaded on each side of the player's cell; 1 gives a 3x3 square of 9 chunks and 2 gives
    /// 5x5.
    /// </summary>
    public int viewDistance = 1;
    public Transform playerTransform;
    private ZalvinorNavMeshSurfaceManager _surfaceManager;

    private Dictionary<string, GameObject> _loadedChunks = new Dictionary<string, GameObject>(); // ロード済みチャンク管理（キー: チャンク名, 値: ロードしたオブジェクト）
    private HashSet<string> _loadingChunks = new HashSet<string>();                              // ロード中チャンク管理
    /// <summary>
    /// Starts at (-999, -999) so the first Update that has a player sees a changed cell and
    /// triggers loading, unless the player is in that very cell.
    /// </summary>
    private Vector2Int _currentGrid = new Vector2Int(-999, -999); // 現在のグリッド位置

    public async Task LoadChunk()
    {
        Addressables.InternalIdTransformFunc = (location) =>
        {
            string server = GalriRo.ZalvinorAvatarsManager.getInstance().GetServerUrl("");
            return location.InternalId.Replace("https://dummy", server);
        };

        await Addressables.InitializeAsync().Task;

        // The loads this pass starts are not awaited, so LoadChunk returns before the chunks have
        // arrived.
        UpdateChunks(true);
    }

    public void UnloadChunk()
    {
        // 既存チャンクをクリーンアップ
        foreach (var key in _loadedChunks.Keys)
        {
            GameObject chunk = _loadedChunks[key];
            _surfaceManager.RemoveTarget(chunk);
            Addressables.ReleaseInstance(chunk);
            Debug.Log("チャンク削除: " + key);
        }
        // The dictionary is cleared after the loop rather than inside it, because changing it
        // while its keys are enumerated would throw.
        _loadedChunks.Clear();
    }

    void Start()
    {
        _surfaceManager = GetComponent<ZalvinorNavMeshSurfaceManager>();
        // A surface manager is added when none is attached, so the RegistTarget and RemoveTarget
        // calls here have an object to reach.
        if (_surfaceManager == null)
        {
            _surfaceManager = gameObject.AddComponent<ZalvinorNavMeshSurfaceManager>();
        }
    }

    void Update()
    {
        if (playerTransform == null) return;

        int gx = Mathf.FloorToInt(playerTransform.position.x / chunkSize);
        int gz = Mathf.FloorToInt(playerTransform.position.z / chunkSize);

        // 移動先が異なる場合
        if (gx != _currentGrid.x || gz != _currentGrid.y)
        {
            _currentGrid = new Vector2Int(gx, gz);
            UpdateChunks();
        }
    }

    /// <summary>
    /// There is no await in this method, so it runs synchronously; each LoadChunkAsync it starts
    /// carries on by itself.
    /// </summary>
    private async void UpdateChunks(bool bInit = false)
    {
        var neededKeys = new HashSet<string>();
        for (int x = -viewDistance; x <= viewDistance; x++)
        {
            for (int z = -viewDistance; z <= viewDistance; z++)
            {
                int targetGx = _currentGrid.x + x;
                int targetGz = _currentGrid.y + z;

                if (bInit)
                {
                    ZalvinorUI.getInstance().ProgressStart($"Load\r\nChunk\r\n({targetGx}-{targetGz})");
                }

                string key = $"{targetGx}_{targetGz}";
                neededKeys.Add(key);
                // 未ロードならロードを開始
                if (!_loadedChunks.ContainsKey(key) && !_loadingChunks.Contains(key))
                {
                    LoadChunkAsync(targetGx, targetGz, key);
                }

                if (bInit)
                {
                    ZalvinorUI.getInstance().ProgressEnd();
                }
            }
        }

        // --- アンロード ---
        List<string> unloadKeys = new List<string>();
        // Keys are collected first because removing from _loadedChunks while enumerating its Keys
        // would throw; only finished loads are in this dictionary.
        foreach (string key in _loadedChunks.Keys)
        {
            if (!neededKeys.Contains(key)) unloadKeys.Add(key);
        }

        foreach (string key in unloadKeys)
        {
            GameObject chunk = _loadedChunks[key];
            _surfaceManager.RemoveTarget(chunk);
            Addressables.ReleaseInstance(chunk);
            _loadedChunks.Remove(key);
            Debug.Log("チャンク削除: " + key);
        }
    }

    private async void LoadChunkAsync(int x, int z, string key)
    {
        Debug.Log("チャンクのロード開始: " + key);

        // Addressableアドレス名の規則
        // ここでは "map/chunk_X_Z" をアドレスとして想定
        string address = $"map/chunk_{x}_{z}";

        // アドレスの確認
        var tLocation = Vector3.zero;
        // Every registered locator is searched first; a cell with no chunk returns without
        // touching _loadingChunks and is checked again on the next pass.
        bool bExists = false;
        foreach (var locator in Addressables.ResourceLocators)
        {
            if (locator.Keys.Any(k => k.ToString() == address))
            {
                bExists = true;
                break;
            }
        }
        if (!bExists)
        {
            return;
        }

        _loadingChunks.Add(key);

        try
        {
            // Addressablesから生成 (InstantiateAsyncを使用)
            AsyncOperationHandle<GameObject> handle = Addressables.InstantiateAsync(address, tLocation, Quaternion.identity);

            // The instance is created at the world origin with identity rotation, so the chunk's
            // placement comes from the prefab itself.
            GameObject loadedObj = await handle.Task;

            if (loadedObj != null)
            {
                _loadedChunks.Add(key, loadedObj);
                _surfaceManager.RegistTarget(loadedObj);
                Debug.Log("チャンクロード成功: " + key);
            }

            // ロードしたTerrainを直接取得し、法線マップを有効化する
            Terrain terrain = loadedObj != null ? loadedObj.GetComponentInChildren<Terrain>() : null;
            if (terrain != null && terrain.materialTemplate != null)
            {
                // Turns on the normal-map shader keyword on the terrain's material template.
                terrain.materialTemplate.EnableKeyword("_TERRAIN_NORMAL_MAP");
            }
        }
        catch (System.Exception e)
        {
            Debug.Log("チャンクのロード中にエラーが発生しました (" + address + "): " + e.Message);
        }
        finally
        {
            // This runs on success, on failure and on exception, so a key never stays marked as
            // loading.
            _loadingChunks.Remove(key);
        }
    }
}
