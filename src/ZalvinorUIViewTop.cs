/*
 * Top screen where the user picks a server, optionally signs in through a federated provider, and
 * then connects. Every start path ends in OnConnectButtonClicked. It stores the chosen server URL
 * and asks that server for its version. A newer version opens the download page and quits;
 * otherwise it applies the saved quality level, connects, loads avatars and switches to the main
 * UI. The dropdown stays in step with the stored server URL both when the screen becomes active
 * and when the user changes it. Deep links that arrive while the object exists go to
 * OnDeepLinkActivated.
 */
using GalriRo;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

/// <summary>
/// トップ画面（サーバー選択・ログイン・接続）
/// </summary>
public class ZalvinorUIViewTop : ZalvinorUIViewBase
{
    private VisualElement _root;
    private DropdownField _serverField;
    private Button _startButton;
    private Button _googleLoginButton;
    private Button _lineLoginButton;
    private Button _quitButton;
    private Label _version;
    private ProgressBar _progressBar;
    private void Awake()
    {
        // Subscribed in Awake and removed in OnDestroy, so the handler lives exactly as long as
        // this component.
        Application.deepLinkActivated += OnDeepLinkActivated;
    }
    protected override void OnInitialize()
    {
    }
    private void OnDestroy()
    {
        Application.deepLinkActivated -= OnDeepLinkActivated;
    }

    private void OnDeepLinkActivated(string url)
    {
        // Only the part before '?' is logged, so the query string that carries the token never
        // reaches the log.
        Debug.Log($"Deep link activated: {url.Split('?')[0]}");

        // URLの解析 (例: okibishi://auth/callback?token=xxxx)
        if (url.StartsWith("okibishi://auth/callback"))
        {
            // 簡易的なパース処理
            string token = url.Substring("okibishi://auth/callback?token=".Length);
            Debug.Log("Received token.");
        }
    }

    private void OnEnable()
    {
        // UI デファレント取得
        var ui = GetComponent<UIDocument>();
        _root = ui.rootVisualElement;
        // サーバー名設定ドロ選択
        this._serverField = _root.Q<DropdownField>("Server");
        this._serverField.choices.Add("https://avatars.example");
        this._serverField.choices.Add("https://192.168.0.7");
        this._serverField.choices.Add("https://localhost:7114");

        // 接続ボタン
        _startButton = _root.Q<Button>("StartButton");
        // Googleログインボタン
        _googleLoginButton = _root.Q<Button>("GoogleLoginButton");
        // Lineログインボタン
        _lineLoginButton = _root.Q<Button>("LineLoginButton");
        // 終了ボタン
        _quitButton = _root.Q<Button>("QuitButton");
        // バーション番号
        _version = _root.Q<Label>("Version");
        // Shows the build's version string, the same value IsExistsNewVersion compares with the
        // server's.
        _version.text = "ver." + Application.version;

        // ボタンのイベント状態
        _startButton.clicked += OnConnectButtonClicked;
        _googleLoginButton.clicked += OnClickGoogleLogin;
        _lineLoginButton.clicked += OnClickLineLogin;
        _quitButton.clicked += () =>
        {
            // アプリケーション終了
            Application.Quit();
        };
		// ドロ選択の変更イベント
        _serverField.RegisterValueChangedCallback(OnServerChanged);

    }

    private void OnServerChanged(ChangeEvent<string> evt)
    {
        // 接続するサーバーアドレスを保存
        ZalvinorAvatarsManager.getInstance().SetServerUrl(_serverField.value);
    }

    private void OnDisable()
    {
    }

    protected override async Task OnActiveUI()
    {
        // Assigning a value that differs from the current one raises the dropdown's change event,
        // so OnServerChanged writes the same URL straight back to the manager.
        _serverField.value = ZalvinorAvatarsManager.getInstance().GetServerUrl("");
    }

	/// <summary>
    /// 接続ボタンが押された場合
    /// </summary>
    private async void OnConnectButtonClicked()
    {
        // 接続するサーバーアドレスを保存
        ZalvinorAvatarsManager.getInstance().SetServerUrl(_serverField.value);

        // Each ProgressStart is paired with a ProgressEnd after its await finishes, and the CR LF
        // in the caption splits it over two lines.
        ZalvinorUI.getInstance().ProgressStart("Check\r\nNew version.");
        bool isNewVersion = await IsExistsNewVersion();
        ZalvinorUI.getInstance().ProgressEnd();
        // A failed or unreachable version check returns false, so startup carries on as if no
        // update existed.
        if (isNewVersion == true)
        {
            ZalvinorUIMessage.MessageInfo messageInfo = new ZalvinorUIMessage.MessageInfo
            {
                Title = "バージョンチェック",
                Message = "新しいバージョンがあります。\r\n最新版を取得してください。\r\n\r\nhttps://avatars.example",
                ButtonCaption1 = "OK",
                ButtonCaption2 = null
            };
            await this._controller.MessageBoxAsync(messageInfo);
            // The update path never connects: once the dialog is dismissed, the download page
            // opens and the application quits.
            Application.OpenURL("https://avatars.example");
            Application.Quit(); // 終了
            return;
        }

        // 品質設定の保存
        ZalvinorUtilQuarity.SetQuality(ZalvinorUtilSetting.getInstance().Settings.Quority);

        // Applies the quality level saved in user settings before connecting. SetQuality also
        // writes the level back, which saves only if it changed.
        ZalvinorUI.getInstance().ProgressStart("connect\r\nChunkServer");
        // GRPCを使用しサーバーに接続
        await this._controller.ConnectChunkServer();
        ZalvinorUI.getInstance().ProgressEnd();

        ZalvinorUI.getInstance().ProgressStart("Load\r\nAvatars");
        // サーバーからアバターをロード
        await this._controller.LoadVrm();
        ZalvinorUI.getInstance().ProgressEnd();

        
        // マイスルームへ遷移
        await this.ChangeUI("MainUI");
    }

    /// <summary>
    /// Googleログインボタンを押したら
    /// </summary>
    public async void OnClickGoogleLogin()
    {

        // LoginAsync reports success as a bool. On false the user sees an error dialog and stays
        // on this screen.
        var result = await ZalvinorLoginManager.getInstance().LoginAsync(ZalvinorLoginManager.FederationType.Google);
        if (result == false)
        {
            ZalvinorUIMessage.MessageInfo messageInfo = new ZalvinorUIMessage.MessageInfo
            {
                Title = "フェデレーション認証",
                Message = "認証に失敗しました",
                ButtonCaption1 = "OK",
                ButtonCaption2 = null
            };
            await this._controller.MessageBoxAsync(messageInfo);
            return;
        }


        // Because it is async void, the connect flow starts without being awaited, and this
        // handler returns once that flow reaches its first await.
        OnConnectButtonClicked();
    }

    /// <summary>
    /// Lineログインボタンを押したら
    /// </summary>
    public async void OnClickLineLogin()
    {
        var result = await ZalvinorLoginManager.getInstance().LoginAsync(ZalvinorLoginManager.FederationType.Line);
        if (result == false)
        {
            ZalvinorUIMessage.MessageInfo messageInfo = new ZalvinorUIMessage.MessageInfo
            {
                Title = "フェデレーション認証",
                Message = "認証に失敗しました",
                ButtonCaption1 = "OK",
                ButtonCaption2 = null
            };
            await this._controller.MessageBoxAsync(messageInfo);
            return;
        }


        // Same sequence as the Google handler, using the Line provider.
        OnConnectButtonClicked();
    }

    private async Task<bool> IsExistsNewVersion()
    {
        string uri = ZalvinorAvatarsManager.getInstance().GetServerUrl("/api/v1.0/version");
        using var webRequest = UnityWebRequest.Get(uri);
        // UnityWebRequest.timeout is in seconds, so a server that does not answer within 5 s ends
        // as a connection error and the method returns false.
        webRequest.timeout = 5; // 失敗時のタイムアウト5秒

        var asyncOperation = webRequest.SendWebRequest();

        // 通信完了を待機
        while (!asyncOperation.isDone)
        {
            // Yields repeatedly until the request completes, so the frame loop keeps running while
            // waiting.
            await Task.Yield();
        }

        // エラー判定
        if (webRequest.result == UnityWebRequest.Result.ConnectionError ||
            webRequest.result == UnityWebRequest.Result.ProtocolError)
        {
            Debug.Log("サーバー接続エラー: " + webRequest.error);
            // 接続できない場合は false を返して通常起動させます。
            return false;
        }

        string serverVer = webRequest.downloadHandler.text; // 例: "1.2.0"

        // 現在のバージョンとサーバーのバージョンを比較
        // Application.version は Build Settings の "Version" から取得可能
        string currentVer = Application.version;

        // 簡易的な比較例 (本来は SemVer ライブラリ等の使用を推奨)
        string[] currentV = currentVer.Split('.');
        // Both version strings must have exactly three dot-separated parts; any other shape counts
        // as no update.
        if(currentV.Length != 3)
        {
            return false;
        }
        string[] serverV  = serverVer.Split('.');
        if(serverV.Length != 3)
        {
            return false;
        }
        // Only major and minor are compared and the third part is ignored. Current 1.2.0 against
        // server 1.3.0 returns true at the minor check, and against 1.2.5 returns false. Current
        // 2.0.0 against 1.9.9 returns false at the major check.
        if(int.Parse(currentV[0]) < int.Parse(serverV[0]))
        {
            return true;
        }
        if(int.Parse(currentV[0]) > int.Parse(serverV[0]))
        {
            return false;
        }
        if(int.Parse(currentV[1]) < int.Parse(serverV[1]))
        {
            return true;
        }
        return false;
    }
}
