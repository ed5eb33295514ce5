/*
 * Supplies Vivox tokens by requesting them from the game's server. GetTokenAsync picks a login or
 * a join request from the action. Each request posts a form with the user URI and the player id
 * from ZalvinorAvatarsManager, then returns the response body as the token. A failed request
 * yields null rather than an exception.
 */
using System.Security.Cryptography;
using System;
using UnityEngine;
using Unity.Services.Vivox;
using UnityEngine.Networking;
using GalriRo;
using System.Threading.Tasks;

public sealed class VivoxTokenProvider : IVivoxTokenProvider
{
    private readonly VivoxAuthData _auth;

    public VivoxTokenProvider()
    {
    }

    public async Task<string> GetTokenAsync(
        string issuer = null,
        TimeSpan? expiration = null,
        string targetUserUri = null,
        string action = null,
        string channelUri = null,
        string fromUserUri = null,
        string realm = null)
    {
        // Only "login" and "join" are handled; any other action, null included, throws. The
        // issuer, expiration, targetUserUri and realm parameters are not used.
        if (action == "login")
        {
            return await GetTokenLogin(fromUserUri);
        }
        else if (action == "join")
        {
            return await GetTokenJoin(channelUri,fromUserUri);
        }
        else
        {
            throw new InvalidOperationException("Unknown Vivox action: " + action);
        }
    }

    async Task<string> GetTokenLogin(string fromUserUri)
    {
        string url = GalriRo.ZalvinorAvatarsManager.getInstance().GetServerUrl("/api/v1.0/vivox/token/login");

        WWWForm form = new WWWForm();
        form.AddField("fromUserUri", fromUserUri);
        form.AddField("playerId", GalriRo.ZalvinorAvatarsManager.getInstance().GetPlayerId());

        using (UnityWebRequest webRequest = UnityWebRequest.Post(url, form))
        {
            // The timeout is in seconds, so after 5 seconds the request is aborted and takes the
            // failure branch below.
            webRequest.timeout = 5;

            var operation = webRequest.SendWebRequest();

            // Polls the operation and yields between checks, so the await does not block while the
            // request runs.
            while (!operation.isDone)
            {
                await Task.Yield();
            }

            // Any result other than success, a timeout included, is logged and becomes a null
            // token.
            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.Log("サーバー接続エラー: " + webRequest.error);
                return null;
            }
            else
            {
                // The raw body text is the token; no JSON is parsed here.
                return webRequest.downloadHandler.text;
            }
        }
    }
    /// <summary>
    /// Joinトークン取得
    /// </summary>
    /// <param name="channelUri">接続するチャンネルのURI</param>
    /// <param name="fromUserUri">ログインしているユーザーのURI</param>
    /// <returns>Vivoxのチャンネル参加トークン</returns>
    async Task<string> GetTokenJoin(string channelUri, string fromUserUri)
    {
        string url = GalriRo.ZalvinorAvatarsManager.getInstance().GetServerUrl("/api/v1.0/vivox/token/join");

        WWWForm form = new WWWForm();
        // The same form as the login request, plus the URI of the channel being joined.
        form.AddField("channelUri", channelUri);
        form.AddField("fromUserUri", fromUserUri);
        form.AddField("playerId", GalriRo.ZalvinorAvatarsManager.getInstance().GetPlayerId());

        using (UnityWebRequest webRequest = UnityWebRequest.Post(url, form))
        {
            webRequest.timeout = 5;

            var operation = webRequest.SendWebRequest();

            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.Log("サーバー接続エラー: " + webRequest.error);
                return null;
            }
            else
            {
                return webRequest.downloadHandler.text;
            }
        }
    }

    // サーバーの応答用クラス
    [System.Serializable]
    private class LoginResult
    {
        public string token;
        public string userUri;
    }

    public sealed class VivoxAuthData
    {
        public string UserUri;
        public string LoginToken;
        public string JoinToken;
    }
}
