/*
 * Logs the player in through an external sign-in page and keeps the resulting login id for later
 * server calls. LoginAsync fetches a one-time token and secret, opens the server's sign-in page
 * for the chosen federation type in the system browser, then polls until the server confirms, at
 * which point CheckTokenAsync stores the response body as the login id. IsLoggedIn, GetLoginId,
 * GetMyAvatarFileName and LogoutAsync all depend on that stored id, and a successful logout clears
 * it. A single shared instance is created eagerly.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class ZalvinorLoginManager
{
    /// <summary>
    /// Filled by JsonUtility from the token response; the fields stay null when the request or
    /// parse fails, which LoginAsync treats as failure.
    /// </summary>
    [Serializable]
    class AuthToken
    {
        public string token;
        public string secret;
    }

    public enum FederationType
    {
        Google = 0,
        Line
    };

    // みんなの共通インスタンス
    private static ZalvinorLoginManager _instance = new ZalvinorLoginManager();

    // 他所はこれ呼び出す
    public static ZalvinorLoginManager getInstance()
    {
        return _instance;
    }

    // 作らせないよ
    private ZalvinorLoginManager()
    {

    }

    /// <summary>
    /// Null until a poll in CheckTokenAsync succeeds; cleared by a successful LogoutAsync.
    /// </summary>
    private string _loginId = null;

    public async Task<bool> LoginAsync(FederationType federationType)
    {
        var auth = await RequestTokenAsync();
        // A failed or unparsable token request yields an empty AuthToken, so these null checks
        // stop the login here.
        if (auth.token == null || auth.secret == null)
        {
            return false;
        }
        string url;
        // Only the two defined federation types build a sign-in path; any other value fails before
        // the browser opens.
        switch(federationType)
        {
            case FederationType.Google:
                url = "/api/v1.0/unity/google?token=" + auth.token;
                break;
            case FederationType.Line:
                url = "/api/v1.0/unity/line?token=" + auth.token;
                break;
            default:
                return false;
        }
        // ブラウザを開く
        Application.OpenURL(GalriRo.ZalvinorAvatarsManager.getInstance().GetServerUrl(url));

        // Polls every 2 seconds up to 90 times, about 3 minutes, and returns false if the sign-in
        // never completes; each poll carries its own 5-second timeout.
        for (int i = 0; i < 90; i++)
        {
            await Task.Delay(2000);
            if (await CheckTokenAsync(auth.token, auth.secret))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// ログアウト処理
    /// </summary>
    public async void LogoutAsync()
    {
        // Without a login id there is nothing to end. Being async void, the method cannot be
        // awaited and reports no result; on a connection or protocol error the id is kept.
        if (_loginId == null)
        {
            return;
        }

        // 認証用のURL取得
        string url = GalriRo.ZalvinorAvatarsManager.getInstance().GetServerUrl("/api/v1.0/unity/logout?loginId=" + _loginId);

        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            webRequest.timeout = 5;

            // リクエスト送信
            UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();

            // 非同期待機(待機中に他の処理に操作が戻る操作に関して)
            while (!operation.isDone)
            {
                await Task.Yield(); // 非同期関数の場合何かしらの処理がなければ制御が戻らない
            }

            // サーバー接続に失敗
            if (webRequest.result == UnityWebRequest.Result.ConnectionError ||
                webRequest.result == UnityWebRequest.Result.ProtocolError)
            {
                UnityEngine.Debug.Log("サーバー接続エラー: " + webRequest.error);
                return;
            }

            UnityEngine.Debug.Log("ログアウト成功");
            _loginId = null;
        }
    }

    /// <summary>
    /// ログインしているか
    /// </summary>
    /// <returns></returns>
    public bool IsLoggedIn()
    {
        return _loginId != null;
    }

    /// <summary>
    /// ログインIDの取得
    /// </summary>
    /// <returns></returns>
    public string GetLoginId()
    {
        return _loginId;
    }


    /// <summary>
    /// マイアバター取得
    /// </summary>
    public async Task<string> GetMyAvatarFileName()
    {
        // Returns null when not logged in or on a connection or protocol error; otherwise it
        // returns the raw response text, unparsed.
        if (_loginId == null)
        {
            return null;
        }
        // 認証用のURL取得
        using (UnityWebRequest webRequest = UnityWebRequest.Get(GalriRo.ZalvinorAvatarsManager.getInstance().GetServerUrl("/api/v1.0/unity/myavatar?loginId=" + _loginId)))
        {
            webRequest.timeout = 5;

            // リクエスト送信
            var operation = webRequest.SendWebRequest();

            // 非同期待機(待機中に他の処理に操作が戻る操作に関して)
            while (!operation.isDone)
            {
                await Task.Yield(); // 非同期関数の場合何かしらの処理がなければ制御が戻らない
            }

            // サーバー接続に失敗
            if (webRequest.result == UnityWebRequest.Result.ConnectionError ||
                webRequest.result == UnityWebRequest.Result.ProtocolError)
            {
                UnityEngine.Debug.Log("サーバー接続エラー: " + webRequest.error);
                return null;
            }

            // 取得できた
            string res = webRequest.downloadHandler.text;
            UnityEngine.Debug.Log("マイアバター取得成功 : " + res);

            // 取得したテキストを返す
            return res;
        }
    }

/// <summary>
/// 認証用のトークンの取得
/// </summary>
/// <returns></returns>
private async Task<AuthToken> RequestTokenAsync()
    {
        // 認証用のURL取得
        string url = GalriRo.ZalvinorAvatarsManager.getInstance().GetServerUrl("/api/v1.0/unity/token");

        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            webRequest.timeout = 5;

            // リクエスト送信
            UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();

            // 非同期待機(待機中に他の処理に操作が戻る操作に関して)
            while (!operation.isDone)
            {
                await Task.Yield(); // 非同期関数の場合何かしらの処理がなければ制御が戻らない
            }

            // サーバー接続に失敗
            if (webRequest.result == UnityWebRequest.Result.ConnectionError ||
                webRequest.result == UnityWebRequest.Result.ProtocolError)
            {
                UnityEngine.Debug.Log("サーバー接続エラー: " + webRequest.error);
                return new AuthToken();
            }

            // 取得できた
            string res = webRequest.downloadHandler.text;

            // JSON解析
            try
            {
                // A parse exception is caught and mapped to the same empty token as a failed
                // request.
                return JsonUtility.FromJson<AuthToken>(res);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("JSON解析エラー: " + ex.Message);
                return new AuthToken();
            }
        }
    }

    /// <summary>
    /// Any response that is not a connection or protocol error counts as confirmation, and its body
    /// becomes the login id; this is the only place the id is set. An error means "not yet", and
    /// LoginAsync polls again.
    /// </summary>
    private async Task<bool> CheckTokenAsync(string token, string secret)
    {
        // 認証用のURL取得
        string url = GalriRo.ZalvinorAvatarsManager.getInstance().GetServerUrl("/api/v1.0/unity/authinfo?token=" + token + "&secret=" + secret);

        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            webRequest.timeout = 5;

            // リクエスト送信
            UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();

            // 非同期待機(待機中に他の処理に操作が戻る操作に関して)
            while (!operation.isDone)
            {
                await Task.Yield(); // 非同期関数の場合何かしらの処理がなければ制御が戻らない
            }

            // サーバー接続に失敗
            if (webRequest.result == UnityWebRequest.Result.ConnectionError ||
                webRequest.result == UnityWebRequest.Result.ProtocolError)
            {
                return false;
            }

            // 取得できた
            _loginId = webRequest.downloadHandler.text;
            UnityEngine.Debug.Log("認証成功");


            return true;
        }
    }
}
