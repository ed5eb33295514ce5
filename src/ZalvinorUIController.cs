/*
 * Builds and switches the UI, drives the environment and cameras, and wraps the startup calls to
 * the chunk and avatar servers. OnEnable creates one instance per UI prefab and keys it by prefab
 * name in _instanceList. OnChangeUI, MenuAsync, AvatarListAsync, IsHitMenu and the view lookups
 * all rely on those names. Visibility is set only through the root element's display style, so
 * hidden views keep their GameObjects and components. ConnectChunkServer caches the map streaming
 * and NavMesh managers and points them at the starting point. ConnectAvatarServer later retargets
 * them to the spawned player and switches to the FPS camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering;
using System.Threading.Tasks;
using UnityEngine.Networking;
using UnityEngine.Audio;
using Unity.Services.Vivox;

public class ZalvinorUIController : MonoBehaviour
{
    [Header("カメラ設定")]
    [SerializeField] Camera _topCamera;
    [SerializeField] Camera _fpsCamera;
    [Header("音量")]
    [SerializeField] AudioMixer _audioMixer;
    [Header("開始地点")]
    [SerializeField] Transform _startingPoint;
    [Header("メニュー設定")]
    [SerializeField] List<GameObject> _uiDocPrefabList; // UIPrefabのリスト
    [SerializeField] GameObject _uiProgressPrefab;
    [SerializeField] GameObject _uiMessagePrefab;
    [Header("環境設定")]
    [SerializeField] Light _directionalLight;
    [SerializeField] Material _dawnSkybox;      // 朝焼け
    [SerializeField] Material _noonSkybox;      // 昼
    [SerializeField] Material _cloudSkybox;     // くもり
    [SerializeField] Material _duskSkybox;      // 夕焼け
    [SerializeField] Material _eveningSkybox;   // 夜
    
    /// <summary>
    /// Filled once in OnEnable. Lookups by "TopUI", "MenuUI", "AvatarListUI" and "PlayUI" depend on
    /// prefabs with exactly those names.
    /// </summary>
    private Dictionary<string, GameObject> _instanceList = new Dictionary<string, GameObject>();
    /// <summary>
    /// Null until ConnectChunkServer runs. ConnectAvatarServer and OnChangeUI skip their manager
    /// work while this and _navMeshMgr are unset.
    /// </summary>
    ZalvinorMapStreamingManager _streamingMgr;
    ZalvinorNavMeshSurfaceManager _navMeshMgr;
    /// <summary>
    /// Created lazily by the first ProgressStart and then reused, so at most one loading overlay
    /// exists per controller.
    /// </summary>
    GameObject _progress;
    /// <summary>
    /// Tracks how many ProgressStart calls are still open. ProgressEnd hides the overlay only when
    /// this drops to zero, so nested progress sections keep it visible.
    /// </summary>
    int _startProgressCount;

    private const float NORMAL_INTENSITY = 0.6f;
    private const float WHITEOUT_INTENSITY = 10000.0f;
    /// <summary>
    /// One timer is shared by the raise and lower phases of UpdateWhiteoutIntensity. It resets to
    /// zero at the end of each phase, so the phases run one after another and must not be
    /// interleaved.
    /// </summary>
    private float _whiteoutTimer = 0.0f;
    /// <summary>
    /// In seconds: each phase reaches t = 1 after this much accumulated frame time.
    /// </summary>
    private float _whiteoutDuration = 3.0f;  // 全部真っ白になるまでの時間

    public enum ChangeCam
    {
        Toggle = 0,
        TopCamera,
        FpsCamera,
    }

    public enum SkyState
    {
        Dawn = 0,
        Noon,
        Cloudy,
        Dusk,
        Night,
    };

    /// <summary>
    /// Holds the last state applied by SetSkyState. It is public, so assigning it directly changes
    /// neither lighting nor sound.
    /// </summary>
    public SkyState _skyState = SkyState.Noon;

    /// <summary>
    /// Applies a sky preset: the ambient sound for the state first, then the skybox, light colour,
    /// intensity and shadow strength. Night and any value outside the enum share the default
    /// branch. Passing bNeedSync false applies the state locally without sending it through the
    /// avatars manager.
    /// </summary>
    public void SetSkyState(SkyState skyState, bool bNeedSync)
    {
        _fpsCamera.gameObject.GetComponent<ZalvinorSoundController>().EnableSound(skyState);

        _skyState = skyState;
        switch (skyState)
        {
            // 朝
            case SkyState.Dawn:
                RenderSettings.skybox = _dawnSkybox;
                _directionalLight.color = new Color(0.64f, 0.65f, 0.75f);
                _directionalLight.intensity = NORMAL_INTENSITY;
                _directionalLight.shadowStrength = 0.4f;
                break;
            // 昼
            case SkyState.Noon:
                RenderSettings.skybox = _noonSkybox;
                _directionalLight.color = new Color(1.00f, 1.00f, 1.00f);
                _directionalLight.intensity = 1.0f;
                _directionalLight.shadowStrength = 1.0f;
                break;
            // くもり
            case SkyState.Cloudy:
                RenderSettings.skybox = _cloudSkybox;
                _directionalLight.color = new Color(0.84f, 0.84f, 0.84f);
                _directionalLight.intensity = NORMAL_INTENSITY;
                _directionalLight.shadowStrength = 0.4f;
                break;
            // 夕
            case SkyState.Dusk:
                RenderSettings.skybox = _duskSkybox;
                _directionalLight.color = new Color(1.00f, 0.56f, 0.44f);
                _directionalLight.intensity = 0.8f;
                _directionalLight.shadowStrength = 1.0f;
                break;
            // 夜
            case SkyState.Night:
            default:
                RenderSettings.skybox = _eveningSkybox;
                _directionalLight.color = new Color(0.22f, 0.32f, 0.67f);
                _directionalLight.intensity = NORMAL_INTENSITY;
                _directionalLight.shadowStrength = 0.1f;
                break;
        }

        // Recomputes ambient lighting and reflections from the new skybox; without it the scene
        // keeps the previous sky's environment lighting.
        DynamicGI.UpdateEnvironment();

        if (bNeedSync) {
            GalriRo.ZalvinorAvatarsManager.getInstance().SendSkyState(skyState);
        }
    }

    //=========================================================================
    /// <summary>
    /// ホワイトアウト量の入力
    /// </summary>
    /// <param name="bRaise">ホワイトアウト時はtrue、通常時はfalse</param>
    /// <returns>演出が終わったかどうか</returns>
    //=========================================================================
    public bool UpdateWhiteoutIntensity(bool bRaise)
    {
        _whiteoutTimer += Time.deltaTime;
        float t = Mathf.Clamp01(_whiteoutTimer / _whiteoutDuration);

        if (bRaise)
        {
            _directionalLight.intensity = Mathf.Lerp(NORMAL_INTENSITY, WHITEOUT_INTENSITY, t);

            if (t >= 1.0f)
            {
                _whiteoutTimer = 0.0f;
                return true;
            }
        }
        else
        {
            _directionalLight.intensity = Mathf.Lerp(WHITEOUT_INTENSITY, NORMAL_INTENSITY, t);

            if (t >= 1.0f)
            {
                _directionalLight.intensity = NORMAL_INTENSITY;
                _whiteoutTimer = 0.0f;
                return true;
            }
        }

        return false;
    }

    //=========================================================================
    /// <summary>
    /// チャンクサーバーに接続する
    /// </summary>
    //=========================================================================
    public async Task ConnectChunkServer()
    {
        _streamingMgr = GetComponent<ZalvinorMapStreamingManager>();
        if (_streamingMgr != null) {
            _streamingMgr.playerTransform = _startingPoint;
        }
        _navMeshMgr = GetComponent<ZalvinorNavMeshSurfaceManager>();
        if (_navMeshMgr != null) {
            _navMeshMgr._playerTransform = _startingPoint;
        }
        if (_streamingMgr != null) {
            await _streamingMgr.LoadChunk();
        }
    }

    //=========================================================================
    /// <summary>
    /// 今の世界で使われているVRMファイルを全部ダウンロードする
    /// </summary>
    //=========================================================================
    public async Task LoadVrm()
    {
        try
        {
            if (ZalvinorLoginManager.getInstance().IsLoggedIn()) {
                ZalvinorUI.getInstance().ProgressStart("Load\r\nMyAvatar");
                string myAvatarFileName = await ZalvinorLoginManager.getInstance().GetMyAvatarFileName();
                if (!string.IsNullOrEmpty(myAvatarFileName))
                {
                    bool isDownloaded = await GalriRo.ZalvinorAvatarsManager.getInstance().DownloadVrmFileAsync(myAvatarFileName);
                    if (!isDownloaded) {
                        Debug.LogWarning("マイアバターのダウンロードに失敗しました: " + myAvatarFileName);
                    }
                }
                ZalvinorUI.getInstance().ProgressEnd();
            }
            // Runs even when the user is not logged in, so guests still receive the server's
            // avatar set.
            await DownloadAllVrmFilesAsync();
        }
        catch (System.Exception e)
        {
            Debug.LogError("初期化のダウンロード処理中にエラーが発生しました: " + e.Message);
        }
    }

    //=========================================================================
    /// <summary>
    /// サーバーにあるVRMファイルを全部ダウンロードする
    /// </summary>
    /// <returns>Taskの返却値</returns>
    //=========================================================================
    public async Task DownloadAllVrmFilesAsync()
    {
        Debug.Log("サーバーとのアバター同期を開始します...");

        // 1. サーバーから最新のVRMファイルリストを取得
        // ※ サーバー側に/api/v1.0/avatars/listを叩くとファイル名リストを返すエンドポイントが必要です
        int index = 1;
        List<string> vrmFileList = await GetVrmFileListAsync();

        // 2. 取得したリストを回して、もしキャッシュになければダウンロード！
        foreach (string vrmFile in vrmFileList)
        {
            // The post-increment puts 1 on screen for the first file, while index moves to 2 for
            // the next caption.
            ZalvinorUI.getInstance().ProgressStart($"Load\r\nAvatar\r\n{index++}/{vrmFileList.Count}");
            await GalriRo.ZalvinorAvatarsManager.getInstance().DownloadVrmFileAsync(vrmFile);
            ZalvinorUI.getInstance().ProgressEnd();
        }

        Debug.Log("サーバーとのアバター同期が完了しました。");
    }

    //=========================================================================
    // サーバーのエンドポイントにアクセスしてファイル名リストを取得するメソッド
    //=========================================================================
    public async Task<List<string>> GetVrmFileListAsync()
    {
        // サーバーのURLは、/api/v1.0/avatars/list を使用しています。
        string url = GalriRo.ZalvinorAvatarsManager.getInstance().GetServerUrl("/api/v1.0/avatars/list");

        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            // UnityWebRequest.timeout is in seconds; the request is aborted after 5 s.
            webRequest.timeout = 5; // タイムアウトは非同期でも設定可能です

            UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();
            // Yields back to the caller each pass until the operation completes, instead of
            // blocking the main thread.
            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (webRequest.result == UnityWebRequest.Result.ConnectionError ||
                webRequest.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log("サーバー接続エラー: " + webRequest.error);
                return new List<string>();
            }

            string jsonString = webRequest.downloadHandler.text;
            // JsonUtility cannot parse a bare top-level array, so the response is wrapped in an
            // object. For example, ["a.vrm","b.vrm"] becomes {"items":["a.vrm","b.vrm"]}, matching
            // VrmFileListWrapper.items.
            string wrappedJson = "{\"items\":" + jsonString + "}";
            try
            {
                // JsonUtility を使用してパース
                VrmFileListWrapper vrmList = JsonUtility.FromJson<VrmFileListWrapper>(wrappedJson);
                return vrmList.items;
            }
            catch (System.Exception e)
            {
                Debug.LogError("JSONパース失敗: " + e.Message);
                return new List<string>();
            }
        }
    }

    //=========================================================================
    /// <summary>
    /// アバターサーバーに接続
    /// </summary>
    /// <param name="vrmName">使うVRMファイル名</param>
    /// <param name="roomName">入室する世界</param>
    /// <param name="playerName">プレイヤー名</param>
    //=========================================================================
    public async void ConnectAvatarServer(string vrmName, string roomName, string playerName)
    {
        ZalvinorUI.getInstance().ProgressStart("Connect\r\nMagicOnion");
        GameObject player = await GalriRo.ZalvinorAvatarsManager.getInstance().ConnectMagicOnionServer(roomName, vrmName, playerName, _startingPoint.position);
        ZalvinorUI.getInstance().ProgressEnd();
        if (player != null) {
            // プレイヤー（ローカルプレイヤーの場合のみ）にカメラを追従させる
            if (_streamingMgr != null) {
                _streamingMgr.playerTransform = player.transform;
            }
            if (_navMeshMgr != null) {
                _navMeshMgr._playerTransform = player.transform;
            }
            // カメラをResisterCamera側に登録（LinkResisteredCameraの中でやってたことをここでやるようにした）
            Debug.Log("カメラ初期化(FPS)");
            ChangeCamera(ChangeCam.FpsCamera);
        }
    }

    //=========================================================================
    /// <summary>
    /// デバッグビュー切り替え
    /// </summary>
    //=========================================================================
    public void SetDebugView()
    {
        DebugView debugView = GetComponent<DebugView>();
        if (debugView == null)
        {
            return;
        }

        debugView.enabled = !debugView.enabled;
    }

    //=========================================================================
    /// <summary>
    /// カメラ切り替え
    /// </summary>
    /// <param name="changeCam">カメラ種別指定</param>
    /// <returns>トップビュー表示中かどうか</returns>
    //=========================================================================
    public bool ChangeCamera(ChangeCam changeCam)
    {
        bool isTopView = _topCamera.enabled;

        // 引数でカメラ切り替えを指定
        switch (changeCam)
        {
            case ChangeCam.Toggle:   isTopView = !isTopView; break;
            case ChangeCam.TopCamera:  isTopView = true;  break;
            case ChangeCam.FpsCamera:  isTopView = false; break;
        }

        // ターゲット指定
        var fpsCamera = _fpsCamera.GetComponent<ZalvinorCameraFps>();
        var topCamera = _topCamera.GetComponent<ZalvinorCamera>();
        if (isTopView) {
            topCamera.SetTarget(GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer().transform);
        } else  {
            fpsCamera.SetTarget(GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer());
        }

        // 入力コントロールのオンオフ
        topCamera.SetActive(isTopView);
        fpsCamera.SetActive(!isTopView);

        // カメラのオンオフ
        _topCamera.enabled = isTopView;
        // Only the active camera's AudioListener stays enabled, so the scene never has two
        // listeners on at once.
        _topCamera.GetComponent<AudioListener>().enabled = isTopView;

        _fpsCamera.enabled = !isTopView;
        _fpsCamera.GetComponent<AudioListener>().enabled = !isTopView;

        return isTopView;
    }

    //=========================================================================
    /// <summary>
    /// FPSカメラのZalvinorCameraFpsを取得
    /// </summary>
    /// <returns>FPSカメラが持つZalvinorCameraFps</returns>
    //=========================================================================
    public ZalvinorCameraFps GetCameraFps()
    {
        return _fpsCamera.GetComponent<ZalvinorCameraFps>();
    }

    //=========================================================================
    /// <summary>
    /// 音量を変える
    /// </summary>
    /// <param name="name">変えるパラメータ</param>
    /// <param name="volume">音量</param>
    //=========================================================================
    public void SetAudioVolume(string name, float volume)
    {
        if (_audioMixer == null) {
            return;
        }

        // ログ出力
        Debug.Log(string.Format("★[{0}] {1}db", name, volume));

        // 音声出力
        _audioMixer.SetFloat(name, volume);
    }

    //=========================================================================
    /// <summary>
    /// Awake
    /// </summary>
    //=========================================================================
    public async void Awake()
    {
        if (_topCamera == null || _fpsCamera == null) {
            Debug.Log("Camera wa not set.");
        }
        _topCamera.enabled = true;
        _fpsCamera.enabled = false;
    }

    //=========================================================================
    /// <summary>
    /// OnEnable
    /// </summary>
    //=========================================================================
    private void OnEnable()
    {
        GalriRo.ZalvinorAvatarsManager.getInstance().GetCachePath();
        string firstUI = null;
        foreach (var UIPrefab in _uiDocPrefabList) {
            GameObject UIInstance = Instantiate(UIPrefab, transform);
            if (UIInstance == null) {
                continue;
            }
            _instanceList.Add(UIPrefab.name, UIInstance);
            if (firstUI == null) {
                firstUI = UIPrefab.name;
            }

            var uiDoc = UIInstance.GetComponent<UIDocument>();
            var baseUI = UIInstance.GetComponent<ZalvinorUIViewBase>();

            if (baseUI != null)
            {
                baseUI.Initialize(this, UIInstance);
            }
        }
        // Not awaited: the first view's OnActiveUI runs on without holding up OnEnable.
        OnChangeUI(firstUI);
    }

    //=========================================================================
    /// <summary>
    /// 指定したUIのZalvinorUIViewBaseを取得する
    /// </summary>
    /// <param name="prefabName">プレハブの名前</param>
    /// <returns>引数で指定したUIのZalvinorUIViewBase</returns>
    //=========================================================================
    public ZalvinorUIViewBase GetZalvinorUI(string prefabName)
    {
        _instanceList.TryGetValue(prefabName, out var instance);
        if (instance == null) {
            return null;
        }
        return instance.GetComponent<ZalvinorUIViewBase>();
    }

    //=========================================================================
    /// <summary>
    /// OnDisable
    /// </summary>
    //=========================================================================
    private void OnDisable()
    {
    }

    //=========================================================================
    /// <summary>
    /// OnDestroy
    /// </summary>
    //=========================================================================
    private void OnDestroy()
    {
        // Disconnecting here ties the avatar-server session to this controller's lifetime.
        GalriRo.ZalvinorAvatarsManager.getInstance().DisconnectServer();
    }

    //=========================================================================
    /// <summary>
    /// Change UI
    /// </summary>
    /// <param name="name">表示するUIのプレハブ名</param>
    //=========================================================================
    public async Task OnChangeUI(string name)
    {
        // トップメニューに戻った時点で、チャンクロードをやめる。この時点でまだActiveにはなっていない
        if (name.Equals("TopUI") && _streamingMgr != null) {
            _streamingMgr.UnloadChunk();
        }
        foreach (KeyValuePair<string, GameObject> kv in _instanceList) {
            var uiDoc = kv.Value.GetComponent<UIDocument>();
            // The comparison is exact, so an unknown name hides every view.
            bool isActive = (kv.Key == name);
            SetUIActive(uiDoc, isActive);
            if (isActive) {
                var baseUI = kv.Value.GetComponent<ZalvinorUIViewBase>();
                if (baseUI != null)
                {
                    await baseUI.SetActiveUI();
                }
            }
        }
    }

    //=========================================================================
    /// <summary>
    /// メニューUIを表示してボタンが押されるまで待つ
    /// </summary>
    /// <returns>押されたメニューボタン</returns>
    //=========================================================================
    public async Task<ZalvinorUIViewMenu.MenuResult> MenuAsync(VivoxVoiceManager vivoxVoiceManager)
    {
        // メニューUIを表示
        var uiInstance = _instanceList["MenuUI"];
        var uiDoc = uiInstance.GetComponent<UIDocument>();
        SetUIActive(uiDoc, true);

        var menu = uiInstance.GetComponent<ZalvinorUIViewMenu>();
        menu.SetVivoxManager(vivoxVoiceManager);
        await menu.SetActiveUI();

        // ボタンが押されるまで待機
        var button = await menu.WaitMenuButtonClickedAsync();

        // メニューUIを消す
        SetUIActive(uiDoc, false);
        return button;
    }

    //=========================================================================
    /// <summary>
    /// アバターリストUIを表示して閉じられるまで待つ
    /// </summary>
    /// <returns>ポップアップの結果</returns>
    //=========================================================================
    public async Task<ZalvinorUIViewAvatarList.PopupResult> AvatarListAsync()
    {
        // アバターリストUIを表示
        var uiInstance = _instanceList["AvatarListUI"];
        var uiDoc = uiInstance.GetComponent<UIDocument>();
        SetUIActive(uiDoc, true);

        var avatarList = uiInstance.GetComponent<ZalvinorUIViewAvatarList>();
        await avatarList.SetActiveUI();

        // ボタンが押されるまで待機
        var button = await avatarList.WaitPopupButtonClickedAsync();

        // アバターリストUIを消す
        SetUIActive(uiDoc, false);
        return button;
    }

    //=========================================================================
    /// <summary>
    /// メッセージ受け取ったとき呼ばれる
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="message">メッセージ</param>
    //=========================================================================
    public void OnRecieveMessage(GameObject sender, string message)
    {
        var uiInstance = (ZalvinorUIViewPlay)GetZalvinorUI("PlayUI");
        if (uiInstance != null) {
            uiInstance.OnRecieveMessage(sender, message);
        }
    }

    //=========================================================================
    /// <summary>
    /// UIがクリックされたか判定
    /// </summary>
    /// <param name="position">画面上の座標</param>
    /// <returns>UIを触ったかどうか</returns>
    //=========================================================================
    public bool IsHitMenu(UnityEngine.Vector2 position)
    {
        bool isHit = false;
        // 全部のUIドキュメントを調べる
        foreach (KeyValuePair<string, GameObject> kv in _instanceList) {
            UIDocument uiDoc = kv.Value.GetComponent<UIDocument>();
            if (uiDoc.rootVisualElement.style.display != DisplayStyle.Flex) {
                // 表示中でないものはスルー
                continue;
            }
            var uiView = kv.Value.GetComponent<ZalvinorUIViewBase>();
            if (uiView != null) {
                // 表示中のものはヒットチェック
                if (uiView.IsHitMenu(position)) {
                    isHit = true;
                }
            }
        }
        return isHit;
    }

    //=========================================================================
    /// <summary>
    /// UIの表示・非表示を切り替える
    /// </summary>
    /// <param name="uiDoc">対象のUIドキュメント</param>
    /// <param name="active">表示するかどうか</param>
    //=========================================================================
    private void SetUIActive(UIDocument uiDoc, bool active)
    {
        if (uiDoc != null && uiDoc.rootVisualElement != null) {
            uiDoc.rootVisualElement.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>
    /// Creates a fresh, unparented message box per call, waits for one of its buttons, then
    /// destroys it and returns which button was pressed.
    /// </summary>
    public async Task<ZalvinorUIMessage.MessageResult> MessageBoxAsync(ZalvinorUIMessage.MessageInfo msgInfo)
    {
        // メッセージボックスを生成
        var msgObj = Instantiate(_uiMessagePrefab);
        // Deactivating and reactivating makes the message box's OnEnable run, which looks up its
        // labels and buttons before WaitUntilButtonClickedAsync uses them.
        msgObj.SetActive(false);
        var msg = msgObj.GetComponent<ZalvinorUIMessage>();
        msgObj.SetActive(true);
        // ボタンが押されるまで待機
        var result = await msg.WaitUntilButtonClickedAsync(msgInfo);
        // メッセージボックスを消す
        Destroy(msgObj);
        return result;
    }

    /// <summary>
    /// Reuses the single overlay and swaps in the new caption. Every call must be balanced by one
    /// ProgressEnd.
    /// </summary>
    public void ProgressStart(string caption)
    {
        if (_progress != null) {
            _progress.GetComponent<ZalvinorUIProgress>().HideLoading();
        } else {
            _progress = Instantiate(_uiProgressPrefab, transform);
        }
        _progress.GetComponent<ZalvinorUIProgress>().ShowLoading(caption);
        _startProgressCount++;
    }

    /// <summary>
    /// Does nothing before the first ProgressStart. After Start, Start, End the count is 1 and the
    /// overlay stays visible; the next End brings it to 0 and hides it.
    /// </summary>
    public void ProgressEnd()
    {
        if (_progress == null) {
            return;
        }
        _startProgressCount--;
        if (_startProgressCount <= 0) {
            _progress.GetComponent<ZalvinorUIProgress>().HideLoading();
        }
    }

    /// <summary>
    /// Serializable so JsonUtility can fill it. The field name items must match the key added in
    /// GetVrmFileListAsync.
    /// </summary>
    [System.Serializable]
    private struct VrmFileListWrapper
    {
        public List<string> items;
    }
}
