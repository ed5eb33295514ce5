/*
 * A lazily created singleton client connects over gRPC to a MagicOnion streaming hub, joins a room
 * and keeps a lock-guarded dictionary from player id to avatar GameObject. ConnectMagicOnionServer
 * must succeed first: it stores the player and room ids, creates the local avatar and replays the
 * join result's players, items, sky and fire. The Send methods push this client's location, item,
 * sky, fire, face-angle and message events through the hub. The hub calls back the On methods,
 * which create, move, animate or destroy remote avatars and update scene objects found by name.
 * Avatars load from VRM files in a cache folder under the persistent data path; missing files are
 * downloaded first, along with a PNG thumbnail.
 */
using MagicOnion.Client;
using MagicOnion.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

using UniVRM10;
using Grpc.Core;
using Grpc.Net.Client;
using System.Net.Http.Headers;
using Cysharp.Net.Http;
using DralaZo.Location;

//-------------------------------------------------------------
// MagicOnionのクライアント。LocationHubに接続してアバターなどの情報を連携
//-------------------------------------------------------------
namespace GalriRo
{
    public class ZalvinorAvatarsManager : ILocationHubReceiver
    {
        // シングルトン
        private static ZalvinorAvatarsManager _instance;
        /// <summary>
        /// Builds the single instance on the first call; the private constructor keeps other code
        /// from creating more.
        /// </summary>
        public static ZalvinorAvatarsManager getInstance()
        {
            if (_instance == null)
            {
                _instance = new ZalvinorAvatarsManager();
            }
            return _instance;
        }

        private GrpcChannel _channel;
        private ILocationHub _hub;
        private bool _isConnected = false;
        private string _playerId;
        private string _playerName;
        private string _roomId;
        private string _roomName;
        private string _avatorPrefab;
        /// <summary>
        /// Callers may overwrite this through SetServerUrl; an empty or whitespace value makes
        /// ConnectMagicOnionServer give up before connecting.
        /// </summary>
        private string _serverUrl = "https://location-server.example";     // 既定値

        /// <summary>
        /// Last location that was sent successfully; it is null until the first send, so the first
        /// SendMyLocation call never skips.
        /// </summary>
        private Location? _beforeLocation = null;
        /// <summary>
        /// Grows by the frame time on each SendMyLocation call and resets after a successful send,
        /// forcing a resend once it reaches 60 seconds.
        /// </summary>
        private float _timeSinceLastSend = 0.0f;    //  最後の送信からの経過時間（秒）

        // 空の状態
        private ZalvinorUIController.SkyState _skyState = ZalvinorUIController.SkyState.Noon;

        // スレッドセーフのためロックオブジェクトを用意
        private readonly object _lockObject = new object();
        // サーバーに接続している全プレイヤー情報
        private Dictionary<string, GameObject> _players = new Dictionary<string, GameObject>();

        private ZalvinorAvatarsManager()
        {
        }

        public void SetServerUrl(string url)
        {
            _serverUrl = url;
        }

        public string GetServerUrl(string path = "")
        {
            return _serverUrl.TrimEnd('/') + path;
        }

        public void SetPlayerName(string name)
        {
            _playerName = name;
        }

        public string GetPlayerName()
        {
            return _playerName;
        }

        public string GetPlayerId()
        {
            return _playerId;
        }

        public string GetRoomId()
        {
            return _roomId;
        }

        public string GetRoomName()
        {
            return _roomName;
        }

        /// <summary>
        /// Copies the values under the lock so the caller gets a snapshot; it can hold null entries
        /// for remote players whose avatars are still loading.
        /// </summary>
        public void GetAvatarList(out List<GameObject> avatarList)
        {
            avatarList = new List<GameObject>();
            lock (_lockObject)
            {
                foreach (var v in _players.Values)
                {
                    avatarList.Add(v);
                }
            }
        }

        //人魂ランプ使用
        public void Light(int mode)
        {
            // ルーム全員に通知
            _hub.LightAsync(mode);
        }

        /// <summary>
        /// Routes the lamp mode to the local or remote avatar component, depending on whether the
        /// id is this client's own; unknown ids and missing components are ignored.
        /// </summary>
        public void OnLight(string playerId, int mode)
        {
            GameObject playerObj = GetPlayer(playerId);
            if (playerObj == null)
            {
                return;
            }

            if (_playerId == playerId)
            {
                // 自分
                var local = playerObj.GetComponent<ZalvinorAvatarLocal>();
                if (local == null)
                {
                    return;
                }

                local.Light(mode);
            }
            else
            {
                // 仲間
                var remote = playerObj.GetComponent<ZalvinorAvatarRemote>();
                if (remote == null)
                {
                    return;
                }

                remote.Light(mode);
            }
        }

        //踊り
        public void SetAction(ZalvinorAnimController.ActionDef action)
        {
            // Acts on the local avatar only; before connecting, _playerId is null, so GetPlayer
            // returns null and nothing happens.
            GameObject playerObj = GetPlayer(_playerId);
            if (playerObj == null)
            {
                return;
            }

            var local = playerObj.GetComponent<ZalvinorAvatarLocal>();
            if (local == null)
            {
                return;
            }

            local.SetAction(action);
        }

        //
        // サーバーに接続
        //
        public async Task<GameObject> ConnectMagicOnionServer(string roomName, string vrmName, string playerName, Vector3 firstPosition)
        {
            // A whitespace-only URL also fails here, because Trim leaves it empty; the method then
            // returns null without changing the screen timeout.
            if (_serverUrl.Trim().Length == 0)
            {
                Debug.LogError("サーバーURL未設定");
                return null;
            }

            // 自動画面オフを抑制
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            // The login id goes to JoinAsync together with the room and player names.
            string loginId = ZalvinorLoginManager.getInstance().GetLoginId();

            GameObject playerObj = null;
            try
            {
                Debug.Log("LocationClient Start: サーバーに接続します"); // Start メソッドが実行されたらログに出力
                                                                        // サーバーに接続
                var handler = new YetAnotherHttpHandler();
                // The channel sends its HTTP traffic through YetAnotherHttpHandler, set as its
                // HttpHandler.
                _channel = GrpcChannel.ForAddress(_serverUrl, new GrpcChannelOptions
                {
                    HttpHandler= handler
                });

                // ハブの接続（第二引数はReceiver）
                _hub = await StreamingHubClient.ConnectAsync<ILocationHub, ILocationHubReceiver>(_channel, this);
                // 参加
                var joinResult = await _hub.JoinAsync(roomName, playerName, loginId);

                // The ids must be stored before the local avatar and the existing players are
                // handled, since AddLocalPlayer keys on _playerId and the loop below compares
                // against it.
                _playerId = joinResult.PlayerId;
                _roomId = joinResult.RoomId;
                _roomName = roomName;
                _avatorPrefab = vrmName;

                // 自分を追加
                playerObj = await AddLocalPlayer(_playerName, _playerId, vrmName, firstPosition, Quaternion.identity);

                // Applies the room's current sky and fire state from the join result through the
                // same handlers the hub calls later.
                OnSkyState(joinResult.SkyState);
                OnStoke(joinResult.FlameSize);

                // サーバーから参加済みのプレイヤー情報を受け取る
                // 自分自身はIdが一致しているので送られてこない
                joinResult.ExistingPlayers.ForEach(async loc =>
                {
                    // Each remote avatar load is started without being awaited, so this method can
                    // return while remote avatars are still null placeholders in _players.
                    if (loc.PlayerId != _playerId)
                    {
                        Debug.Log("参加済プレイヤー : [" + loc.PlayerId + "] " + loc.Name);
                        AddRemotePlayer(loc.Name, loc.PlayerId, loc.Avatar, new Vector3(loc.PositionX, loc.PositionY, loc.PositionZ), Quaternion.Euler(loc.RotationX, loc.RotationY, loc.RotationZ), (ZalvinorAnimController.ActionDef)loc.MoveSpeed);
                    }
                });
                // Items are matched to scene objects by name and moved to the stored transform;
                // only Pickup and Stoke change the item further, and both treat it as
                // ZalvinorItemWoods.
                joinResult.ExistingItems.ForEach(item =>
                {
                    GameObject itemObj = GameObject.Find(item.Name);
                    if (itemObj != null)
                    {
                        Debug.Log("■[" + item.Name + "]");
                        itemObj.transform.position = new Vector3(item.PositionX, item.PositionY, item.PositionZ);
                        itemObj.transform.rotation = Quaternion.Euler(item.RotationX, item.RotationY, item.RotationZ);

                        var zalvinorItem = itemObj.GetComponent<ZalvinorItem>();
                        switch ((ItemState)item.State)
                        {
                            case ItemState.Pickup:
                                ((ZalvinorItemWoods)zalvinorItem).Holding(item.PlayerId);
                                break;

                            case ItemState.Stoke:
                                ((ZalvinorItemWoods)zalvinorItem).SetVisible(false);
                                break;
                        }
                    }

                });

                // Set only after every step succeeds; on an exception it stays false, so
                // SendMyLocation does nothing, while the other Send methods check only _hub.
                _isConnected = true;
                Debug.Log("LocationClient Start: サーバーへの接続とルーム参加が完了しました"); // 処理完了後にログに出力
            }
            catch (Exception ex)
            {
                // Failures are logged but not rethrown; the caller learns of them through the
                // returned object.
                Debug.Log("LocationClient Start: サーバーへの接続またはルーム参加に失敗しました: " + ex.Message); // 例外発生時にエラーログを出力
            }

            // Null if the failure came before the local avatar was created; if it came later, the
            // avatar is returned even though _isConnected is false.
            return playerObj;
        }

        //
        // サーバーから切断
        //
        public async void DisconnectServer()
        {
            // サーバーを切断
            if (_hub != null)
            {
                // Leaving and channel shutdown are separate steps; a failure in one is logged and
                // does not stop the next. Neither _hub nor _channel is cleared, and avatars stay
                // in _players until RemoveLocalPlayer runs.
                try
                {
                    await _hub.LeaveAsync();
                    // The connected flag is cleared only if LeaveAsync succeeds.
                    _isConnected = false;
                    Debug.Log("LocationClient: サーバーから切断しました");
                }
                catch (Exception ex)
                {
                    Debug.LogError("LocationClient: サーバーからの切断に失敗しました: " + ex.Message); // 例外が発生した場合にエラーログを出力
                }
            }

            if (_channel != null)
            {
                // チャンネルのシャットダウン
                try
                {
                    await _channel.ShutdownAsync();
                    Debug.Log("LocationClient: チャンネルをシャットダウンしました");
                }
                catch (Exception ex)
                {
                    Debug.LogError($"LocationClient: チャンネルのシャットダウンに失敗しました: {ex.Message}");
                }
            }

            // 自動画面オフに戻す
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
        }

        //
        //自分の状態を送信
        //
        public async void SendMyLocation(Vector3 position, Quaternion rotation, ZalvinorAnimController.ActionDef action)
        {
            // サーバーから応答が無いと送信待ちになる可能性のある処理は少しでもスレッドをブロックしないように
            // 先に前回送信情報と比較する
            if (!_isConnected)
            {
                return;
            }

            if (_hub == null)
            {
                return;
            }

            // Upper limit for skipping: even a player standing still is sent again once 60 seconds
            // have built up.
            const float intervalMaxSec = 60.0f; // 最大送信間隔（秒）
            // Time.deltaTime is added once per call, so the timer follows real time only when this
            // is called once per frame.
            _timeSinceLastSend += Time.deltaTime;

            if (_beforeLocation.HasValue)
            {
                // 前回の送信情報と比較して、変化が少ない場合は送信しない
                Vector3 position2 = new Vector3(_beforeLocation.Value.PositionX, _beforeLocation.Value.PositionY, _beforeLocation.Value.PositionZ);
                Quaternion rotation2 = Quaternion.Euler(_beforeLocation.Value.RotationX, _beforeLocation.Value.RotationY, _beforeLocation.Value.RotationZ);
                // A send is skipped only when all four hold: moved less than 0.1 units, turned
                // less than 1 degree, same action, under 60 seconds. For example, a 0.05 unit step
                // with the same action is not sent, but a 0.2 unit step is.
                if (Vector3.Distance(position, position2) < 0.1f && Quaternion.Angle(rotation, rotation2) < 1.0f && _beforeLocation.Value.MoveSpeed == (int)action && _timeSinceLastSend < intervalMaxSec)
                {
                    return;
                }
            }

            // Rotation travels as Euler angles, which receivers turn back with Quaternion.Euler;
            // the action enum is carried in MoveSpeed as an int.
            var myLoc = new Location
            {
                PlayerId = _playerId,
                PositionX = position.x,
                PositionY = position.y,
                PositionZ = position.z,
                RotationX = rotation.eulerAngles.x,
                RotationY = rotation.eulerAngles.y,
                RotationZ = rotation.eulerAngles.z,
                MoveSpeed = (int)action,
                Name = _playerName,
                Avatar = _avatorPrefab
            };

            // The history and timer change only after the awaited send succeeds, so a failed send
            // is retried on the next call. Because the method returns at the await, later calls
            // can still compare against the older location until this send finishes.
            try
            {
                // 位置情報をサーバーに送信
                await _hub.UpdateLocationAsync(myLoc);

                // 送信成功時に履歴を保存
                _beforeLocation = myLoc;
                _timeSinceLastSend = 0.0f; // 送信時間をリセット
            }
            catch (Exception ex)
            {
                Debug.LogError("SendMyLocation: サーバーへの位置送信に失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// The returned task is not awaited, so send failures are not observed here.
        /// </summary>
        public void SendStoke(float flameSize)
        {
            if (_hub == null)
            {
                return;
            }
            // 送りっぱなし
            _hub.StokeAsync(flameSize);
        }
        public void SendSkyState(ZalvinorUIController.SkyState state)
        {
            if (_hub == null)
            {
                return;
            }

            // 送りっぱなし
            _hub.SkyStateAsync((int)state);
            // The state is kept locally even though the send is not awaited; SendEnvInfo sends it
            // again whenever a remote avatar finishes loading.
            _skyState = state;
            Debug.Log($"★SkyStateAsync: {state}");
        }

        public void SendFireWoodState(ZalvinorItem item, ItemState state)
        {
            if (_hub == null)
            {
                return;
            }

            if (item == null)
            {
                return;
            }

            GameObject gameObject = item.gameObject;
            // The item is identified only by its GameObject name, and receivers look it up with
            // GameObject.Find, so the name has to match one scene object on every client. The
            // position and rotation are sent, but the On handler here uses only the name and
            // state.
            ItemLocation location = new ItemLocation
            {
                PlayerId = _playerId,
                PositionX = gameObject.transform.position.x,
                PositionY = gameObject.transform.position.y,
                PositionZ = gameObject.transform.position.z,
                RotationX = gameObject.transform.rotation.eulerAngles.x,
                RotationY = gameObject.transform.rotation.eulerAngles.y,
                RotationZ = gameObject.transform.rotation.eulerAngles.z,
                Name = item.gameObject.name,
                State = (int)state
            };

            // ルーム全員に通知
            _hub.ItemLocationAsync(location);
        }

        /// <summary>
        /// The player id comes from the caller, not from _playerId; receivers drop the message when
        /// it matches their own id.
        /// </summary>
        public void SendFaceAngle(string playerId, float yaw, float pitch)
        {
            if (_hub == null)
            {
                return;
            }

            FaceAngle angle = new FaceAngle
            {
                PlayerId = playerId,
                Yaw = yaw,
                Pitch = pitch,
            };

            // ルーム全員に通知
            _hub.FaceAngleAsync(angle);
        }

        //
        // メッセージ送信
        //
        public void SendMessage(string message)
        {
            if (_hub == null)
            {
                return;
            }

            _hub.SendMessageAsync(message);
        }

        // ILocationHubから呼ばれる受信電文-------------------------------------------------
        public void OnPlayerJoined(Location location)
        {
            // Only logs; the avatar is created later by OnUpdateLocation, when the first location
            // for that id arrives.
            Debug.Log("player joined : [" + location.PlayerId + "]");
        }

        public void OnPlayerLeft(string playerId)
        {
            // アバター抹消処理
            //      PlayerIdが列に含まれていたら抹消
            Debug.Log("player Lefted : [" + playerId + "]");

            // This also works for players still loading: removing the null placeholder makes
            // AddRemotePlayer destroy the avatar once it finishes.
            RemovePlayer(playerId);
        }

        public void OnUpdateLocation(Location location)
        {
            // The hub echoes this client's own updates back, so they are dropped to keep the local
            // avatar out of the remote path.
            if (location.PlayerId == _playerId)
            {
                // 自分自身の通知は無視
                Debug.Log("自分自身の位置更新通知を無視します: " + location.PlayerId);
                return;
            }

            GameObject playerObj = GetPlayer(location.PlayerId);
            // An unknown id starts a load that is not awaited. Updates that arrive during the load
            // find the null placeholder and return here again, and AddRemotePlayer's duplicate
            // check drops them, so the avatar appears at the first reported position.
            if (playerObj == null)
            {
                // 未登録のプレイヤーは追加
                AddRemotePlayer(location.Name, location.PlayerId, location.Avatar, new Vector3(location.PositionX, location.PositionY, location.PositionZ), Quaternion.Euler(location.RotationX, location.RotationY, location.RotationZ), (ZalvinorAnimController.ActionDef)location.MoveSpeed);
                return;
            }

            // 位置情報の更新
            var remote = playerObj.GetComponent<ZalvinorAvatarRemote>();
            if (remote != null)
            {
                remote.UpdateLocation(new Vector3(location.PositionX, location.PositionY, location.PositionZ), Quaternion.Euler(location.RotationX, location.RotationY, location.RotationZ), (ZalvinorAnimController.ActionDef)location.MoveSpeed);
            }
        }

        public void OnStoke(float flameSize)
        {
            Debug.Log($"fire size : {flameSize}");
            // The bonfire is looked up by its scene name on each call; this runs both on hub
            // notices and once on joining.
            GameObject fireObj = GameObject.Find("Bonfire");
            if (fireObj == null)
            {
                return;
            }

            ZalvinorItemBonfire bonfire = fireObj.GetComponent<ZalvinorItemBonfire>();
            if (bonfire == null)
            {
                return;
            }

            bonfire.SetStoke(flameSize);
        }

        public void OnSkyState(int state)
        {
            // The int is cast to the enum without a range check; the stored value is what
            // SendEnvInfo sends again later.
            _skyState = (ZalvinorUIController.SkyState)state;
            Debug.Log($"★OnSkyState: {_skyState}");

            ZalvinorUI.getInstance().SetSkyState(_skyState, false);
        }

        //オプジェクトの状態同期
        public void OnItemLocation(ItemLocation itemLocation)
        {
            Debug.Log($"★★★: {itemLocation.Name} : {(ItemState)itemLocation.State}");

            // Echoes of this client's own item changes are ignored.
            if (itemLocation.PlayerId == _playerId)
            {
                // 自分自身の操作
                return;
            }

            // The acting player's avatar must be loaded, because its Animator drives the item
            // motion; events from players still loading are dropped.
            GameObject playerObj = GetPlayer(itemLocation.PlayerId);
            if (playerObj == null)
            {
                return;
            }
            var anim = playerObj.GetComponent<Animator>();
            if (anim == null)
            {
                return;
            }

            GameObject gameObject = GameObject.Find(itemLocation.Name);
            if (gameObject == null)
            {
                return;
            }

            ZalvinorItemWoods item = gameObject.GetComponent<ZalvinorItemWoods>();
            if (item == null)
            {
                return;
            }

            // Release and Stoke both call ReleaseItemRemote and differ only in the flag; Repop
            // needs no animator but still passes through the checks above. Other state values do
            // nothing.
            switch ((ItemState)itemLocation.State)
            {
                // 持つ（モーションを含む）
                case ItemState.Pickup:
                    item.ActionItem(anim);
                    break;

                // 置く・壊す見えなくする
                case ItemState.Release:
                    item.ReleaseItemRemote(anim, false);
                    break;

                // くべる
                case ItemState.Stoke:
                    item.ReleaseItemRemote(anim, true);
                    break;

                // 見えるようにする
                case ItemState.Repop:
                    item.SetVisible(true);
                    break;
            }
        }

        public void OnFaceAngle(FaceAngle angle)
        {
            if (angle.PlayerId == _playerId)
            {
                // 自分自身の通知は無視
                return;
            }

            GameObject playerObj = GetPlayer(angle.PlayerId);
            if (playerObj == null)
            {
                return;
            }
            var remote = playerObj.GetComponent<ZalvinorAvatarRemote>();
            if (remote == null)
            {
                return;
            }
            remote.SetFaceAngle(angle.Yaw, angle.Pitch);
        }

        public void OnRecieveMessage(string playerId, string message)
        {
            // The sender's avatar is passed on even when it is null, as it is for unknown or
            // still-loading players.
            GameObject playerObj = GetPlayer(playerId);
            ZalvinorUI.getInstance().OnRecieveMessage(playerObj, message);
        }
        // ------------------------------------------------------------------------------

        // ローカルプレイヤーをすべて削除
        public void RemoveLocalPlayer()
        {
            // Destroys every avatar, local and remote, and clears both ids. Afterwards
            // GetLocalPlayer returns null, and any remote load in progress discards its object
            // because its placeholder is gone.
            lock (_lockObject)
            {
                foreach (var v in _players.Values)
                {
                    UnityEngine.Object.Destroy(v);
                }

                _players.Clear();
                _roomId = null;
                _playerId = null;
            }
        }

        // ローカルプレイヤーを追加
        public async Task<GameObject> AddLocalPlayer(string playerName, string playerId, string prefabName, Vector3 position, Quaternion rotation)
        {
            lock (_lockObject)
            {
                // An avatar already registered under this id is returned instead of loading a
                // second one.
                if (_players.ContainsKey(playerId))
                {
                    return _players[playerId];
                }
            }

            // Prefabを情報を生成
            var playerObj = await CreatePrefabAsync(prefabName, position);
            // CreatePrefabAsync returns null for a missing file as well as for a load error, so
            // the message covers both.
            if (playerObj == null)
            {
                Debug.LogError(prefabName + " が見つかりません。Resources フォルダに配置してください。");
                return null;
            }

            // 顔画像を取得（中身はPNGファイル）
            var image = VrmThumbnailFixedExtractor.LoadTextureFromPng(Path.Combine(getInstance().GetCachePath(), prefabName + ".png"));

            // ローカルなアバターコンポーネント
            playerObj.AddComponent<ZalvinorAvatarLocal>();
            // The component's fields are set right after AddComponent, within this same call. Its
            // image comes from the PNG thumbnail that DownloadVrmFileAsync writes next to the
            // model.
            var local = playerObj.GetComponent<ZalvinorAvatarLocal>();
            local._playerName = playerName;
            local._playerId = playerId;
            local._image = image;
            local._firstPosition = position;
            local._firstRotation = rotation;
            // The object is renamed to the player id, so the scene object and the dictionary key
            // match.
            playerObj.name = playerId;

            // プレイヤー追加
            int playerCount = 0;
            // The count is read inside the same lock as the insert, so the UI gets the size that
            // includes this player.
            lock (_lockObject)
            {
                _players.Add(playerId, playerObj);
                playerCount = _players.Count;
            }

            // プレイヤー数の更新
            ZalvinorUI.getInstance().SetPlayerCount(playerCount);

            return playerObj;
        }

        // リモートプレイヤーを追加
        public async Task AddRemotePlayer(string playerName, string playerId, string prefabName, Vector3 position, Quaternion rotation, ZalvinorAnimController.ActionDef action)
        {
            lock (_lockObject)
            {
                if (_players.ContainsKey(playerId))
                {
                    return;
                }
                // The null placeholder reserves the id during the asynchronous load, so repeated
                // location messages do not start a second load.
                _players.Add(playerId, null);
            }

            // Prefabを情報を生成
            var playerObj = await CreatePrefabAsync(prefabName, position);
            if (playerObj == null)
            {
                // The reservation is removed on failure, so a later message for this player can
                // try the load again.
                _players.Remove(playerId);
                Debug.LogError(prefabName + " が見つかりません。Resources フォルダに配置してください。");
                return;
            }

            // 顔画像を取得（中身はPNGファイル）
            var image = VrmThumbnailFixedExtractor.LoadTextureFromPng(Path.Combine(getInstance().GetCachePath(), prefabName + ".png"));

            // リモートなアバターコンポーネント
            playerObj.AddComponent<ZalvinorAvatarRemote>();
            ZalvinorAvatarRemote remote = playerObj.GetComponent<ZalvinorAvatarRemote>();
            remote._playerName = playerName;
            remote._playerId = playerId;
            remote._image = image;
            remote._firstPosition = position;
            remote._firstRotation = rotation;
            remote._firstAction = action;
            playerObj.name = playerId;

            // プレイヤー追加
            int playerCount = 0;
            lock (_lockObject)
            {
                // If the placeholder is gone, the player was removed during the load, so the new
                // object is destroyed and not registered.
                if (!_players.Remove(playerId))
                {
                    // ロード中に退出したプレイヤー
                    UnityEngine.Object.Destroy(playerObj);
                    return;
                }
                // The placeholder is replaced by the loaded avatar; GetPlayer now returns the
                // object and not null.
                _players.Add(playerId, playerObj);

                Debug.Log("プレイヤー参加 : [" + playerId + "] " + playerName);
                playerCount = _players.Count;
            }

            // プレイヤー数の更新
            ZalvinorUI.getInstance().SetPlayerCount(playerCount);

            // 空と焚火の状態をルームに通知
            SendEnvInfo();
        }

        // プレイヤーを削除
        public void RemovePlayer(string playerId)
        {
            int playerCount = 0;
            lock (_lockObject)
            {
                if (_players.ContainsKey(playerId))
                {
                    GameObject disconnectPlayer = _players[playerId];
                    // A placeholder has no object, so the name is null; a loaded entry is expected
                    // to carry ZalvinorAvatarRemote.
                    string playerName = disconnectPlayer != null ? disconnectPlayer.GetComponent<ZalvinorAvatarRemote>()._playerName : null;
                    UnityEngine.Object.Destroy(disconnectPlayer);
                    _players.Remove(playerId);

                    Debug.Log("プレイヤー切断 : [" + playerId + "] " + playerName);
                }

                // The count is read and shown even when the id was not present.
                playerCount = _players.Count;
            }

            // プレイヤー数の更新
            ZalvinorUI.getInstance().SetPlayerCount(playerCount);
        }

        // 環境情報を送る
        private void SendEnvInfo()
        {
            // Runs after each remote avatar finishes loading, so the newcomer gets this client's
            // sky and fire state; every client that loads the newcomer sends it again.
            SendSkyState(_skyState);
            
            GameObject fireObj = GameObject.Find("Bonfire");
            if (fireObj == null)
            {
                return;
            }

            ZalvinorItemBonfire bonfire = fireObj.GetComponent<ZalvinorItemBonfire>();
            if (bonfire == null)
            {
                return;
            }
            SendStoke(bonfire.GetFlameSize());
        }

        // プレイヤーを取得
        public GameObject GetPlayer(string playerId)
        {
            // A null id returns early because Dictionary lookups throw on null keys, for example
            // before connecting, when _playerId is null.
            if (playerId == null)
            {
                return null;
            }

            lock (_lockObject)
            {
                // A placeholder entry returns null here, so callers cannot tell a loading player
                // from an absent one.
                if (_players.TryGetValue(playerId, out var player))
                {
                    return player;
                }
            }

            return null;
        }

        // ローカルプレイヤーを取得
        public GameObject GetLocalPlayer()
        {
            return GetPlayer(_playerId);
        }

        // 
        //　------------ ローカル処理 ------------
        public string GetCachePath()
        {
            // Called on every cache access; the folder is created when it is missing.
            string cacheDirectory = Path.Combine(Application.persistentDataPath, "CacheAvatars");
            if (!Directory.Exists(cacheDirectory))
            {
                Directory.CreateDirectory(cacheDirectory);
            }
            return cacheDirectory;
        }

        //
        // VRMファイルからPrefabを生成
        //
        public async Task<GameObject> CreatePrefabAsync(string vrmFile, Vector3 position)
        {
            // Names that start with "MyAvatar_" are stored encrypted as .dat, and all others as
            // plain .vrm, so "MyAvatar_a1" becomes "MyAvatar_a1.dat" and "guest" becomes
            // "guest.vrm".
            vrmFile += vrmFile.StartsWith("MyAvatar_") ? ".dat" : ".vrm";
            // キャッシュパスからVRMファイルを取得
            string vrmFilePath = Path.Combine(GetCachePath(), vrmFile);
            try
            {
                // The download's bool result is not checked, so a failed download leaves the file
                // missing for the load below.
                if (!File.Exists(vrmFilePath))
                {
                    // ネットワーク上から取得を試みる
                    await DownloadVrmFileAsync(vrmFile);
                }

                Vrm10Instance vrmInstance = null;
                if (vrmFile.StartsWith("MyAvatar_"))
                {
                    // byte形式に変換後、UniVRM10のLoadBytesAsyncでロード
                    var decryptedBytes = ZalvinorUtil.Decrypt(File.ReadAllBytes(vrmFilePath), ZalvinorUtil.GetEncryptionKey());
                    // Encrypted avatars are decrypted in memory and loaded from bytes; the cached
                    // file stays encrypted on disk.
                    vrmInstance = await Vrm10.LoadBytesAsync(
                        decryptedBytes,
                        canLoadVrm0X: true,
                        ControlRigGenerationOption.Generate,
                        showMeshes: true
                        );
                }
                else
                {
                    Debug.Log("LoadPath: " + vrmFilePath);
                    vrmInstance= await Vrm10.LoadPathAsync(vrmFilePath, 
                        canLoadVrm0X: true,
                        ControlRigGenerationOption.Generate, 
                        true);
                }

                // The colour and skinning changes apply to this loaded instance only.
                if (vrmInstance != null)
                {
                    // インスタンスの色を調整（キャッシュではなくインスタンスに対して調整）
                    AdjustMToonShadeColor(vrmInstance.gameObject, new Color(0.5f, 0.5f, 0.5f, 1f), new Color(0.75f, 0.75f, 0.75f, 1f));
                    // オフスクリーンでもスキニングを継続して肩回りのはみ出しを防ぐ
                    EnableSkinnedMeshUpdateWhenOffscreen(vrmInstance.gameObject);

                    return vrmInstance.gameObject;
                }
                else
                {
                    Debug.LogError("VRMのロードに失敗しました（インスタンスがヌルです）。");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("ローカルVRMの読み込み中にエラーが発生しました: " + ex.Message);
            }

            // Every failure path, including exceptions, ends here with null.
            return null;
        }

        // メッシュの名前に応じてシェーダーカラーを調整する
        public void AdjustMToonShadeColor(GameObject root, Color shadeColor, Color shadeColorFace)
        {
            // Reading renderer.materials gives per-renderer material instances, so the colour
            // changes stay on this avatar's renderers.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.materials;
                foreach (Material material in materials)
                {
                    if (material == null)
                    {
                        continue;
                    }
                    // Only materials using this exact MToon10 shader name are changed; others are
                    // skipped.
                    if (material.shader.name == "VRM10/Universal Render Pipeline/MToon10") // VRM0の場合は "VRM/MToon"
                    {
                        // 顔のメッシュは顔用の色で調整
                        if (renderer.name.ToLower().Equals("face"))
                        {
                            material.SetColor("_ShadeColor", shadeColorFace);
                        }
                        else
                        {
                            material.SetColor("_ShadeColor",shadeColor);
                        }
                    }
                }
            }
        }

        // 画面外でも更新し続ける設定
        // SkinnedMeshRenderer は RootBone が見切れると更新が止まり、隣のPlayerを掴んだ様に伸びる不具合があるた
        // めの対応
        private void EnableSkinnedMeshUpdateWhenOffscreen(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            // Inactive children are included, so meshes that are switched on later also keep
            // updating.
            var renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var renderer in renderers)
            {
                renderer.updateWhenOffscreen = true;
                renderer.forceMatrixRecalculationPerRender = true;
            }
        }
        // ファイル存在しない場合、サーバーからダウンロード
        public async Task<bool> DownloadVrmFileAsync(string fileName)
        {
            // An already cached file counts as success with no network call.
            string localFilePath = Path.Combine(getInstance().GetCachePath(), fileName);
            if (File.Exists(localFilePath))
            {
                return true;
            }

            Debug.Log($"新着アバターを発見。ダウンロードします: " + fileName);

            string url = GetServerUrl($"/api/v1.0/avatars/download/{fileName}");

            using (UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequest.Get(url))
            {
                var operation = request.SendWebRequest();
                // The request is polled once per Task.Yield until done, without blocking the
                // caller.
                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"ダウンロード失敗 ({url}): " + request.error);
                    return false;
                }

                // PC上にキャッシュファイルとして保存
                byte[] vrmBytes = request.downloadHandler.data;
                // The bytes are cached exactly as received, so .dat files stay encrypted on disk
                // and are decrypted again on each load.
                await File.WriteAllBytesAsync(localFilePath, vrmBytes);

                // .dat は暗号化保存されている
                if (fileName.EndsWith(".dat"))
                {
                    // Decrypting here only feeds the thumbnail extractor the plain model bytes.
                    vrmBytes = ZalvinorUtil.Decrypt(vrmBytes, ZalvinorUtil.GetEncryptionKey());
                }

                // サムネイル生成
                var thumbnail = VrmThumbnailFixedExtractor.ExtractThumbnail(vrmBytes);

                // The thumbnail drops the model extension, so "MyAvatar_a1.dat" yields
                // "MyAvatar_a1.png", the same path AddLocalPlayer and AddRemotePlayer read.
                string savefilename = Path.GetFileNameWithoutExtension(fileName) + ".png";
                string savefilepath = Path.Combine(getInstance().GetCachePath(), savefilename);
                VrmThumbnailFixedExtractor.SaveTextureAsPng(thumbnail, savefilepath);

                return true;
            }
        }

        //-------------------------------------------------------------
        // 強制退出対象プレイヤーのIDを取得
        //-------------------------------------------------------------
        public async Task<string> GetForceEjectionPlayerId()
        {
           // Asks the hub with the room id stored at join; _hub is not checked for null here.
           return await _hub.GetForceEjectPlayerId(_roomId);
        }

    }
}
