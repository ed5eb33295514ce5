/*
 * Drives the local player's avatar. A press-and-release without sliding becomes a NavMesh
 * destination, remaining distance picks idle, walk or run, and water depth turns that into swim or
 * float. OnAnimatorMove then moves the transform by root motion snapped to the NavMesh and sends
 * position, rotation and action to other players. A tapped chair, woods or bonfire goes through
 * None, Move, Ready, Action per item type: the tap sets Move, idle frames or arrival set Ready,
 * and Update starts the item's action. Start must run first, since it creates everything the other
 * methods use.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using System;
using UniVRM10;

[RequireComponent(typeof(NavMeshAgent))]
[RequireComponent(typeof(Animator))]
public class ZalvinorAvatarLocal : MonoBehaviour, IZalvinorAvatarBase
{
    /// <summary>
    /// This is the agent's base offset on land; SetAnimation restores it whenever the avatar is out
    /// of deep water.
    /// </summary>
    [SerializeField] private float _BaseOffset;

    // メッシュ設定
    [Header("メッシュ設定")]
    [SerializeField] private float _Radius = 0.3f;

    // 水面の判定高さ（台座をこえる高さ）
    private float _swimHeight = 1.2f;

    // 泳いでいるときの高さ
    private float _floatHeight = 0.8f;

    // 到達として判定する距離
    private float _StopDistance = 0.3f;

    // アバターアニメーション
    private Animator _animator;

    // ナビゲーションエンジン
    private NavMeshAgent _agent;

    // VRM
    private Vrm10Instance _vrmInstance;

    // アニメーションコントローラ
    private ZalvinorAnimController _animCtrl = new ZalvinorAnimController();

    // 名前プレート
    private ZalvinorAvatarNamePlate _namePlate;

    // ヘッドライト
    private GameObject _headLight;
    
    // タッチエフェクトのインスタンス
    private GameObject _touchEffect;

    // 初期位置
    public Vector3 _firstPosition;
    /// <summary>
    /// Start warps the agent to _firstPosition and applies _firstRotation, so both must be set
    /// before Start runs.
    /// </summary>
    public Quaternion _firstRotation;

    // プレイヤー名
    public string _playerName;
    public string _playerId;
    public Texture2D _image;

    // ピンチ操作中かどうか
    private bool _pinchOperaton = false;
    
    // タップ移動前の座標を保持
    private Vector2 _pressPosition = Vector2.zero;   // タップ座標
    /// <summary>
    /// A _pressPosition of Vector2.zero means no press is tracked. _isNoSlide turns false once the
    /// pointer drifts more than one pixel from the press point, which cancels the move on release.
    /// </summary>
    private bool _isNoSlide = true;                  // スライドしていない

    // 水オブジェクト
    GameObject _waterObj;

    // 追加アイテム重複防止のためのインフォ
    private Dictionary<ZalvinorItem.ItemType, ZalvinorItem.ItemInfo> _item = new Dictionary<ZalvinorItem.ItemType, ZalvinorItem.ItemInfo>();

    // マップストリーミングマネージャー
    ZalvinorMapStreamingManager _mapStreamMgr;

    // 引っかかり防止用の位置記録
    private Vector3 _stuckCheckPosition;
    /// <summary>
    /// Counts seconds spent walking or running since _stuckCheckPosition was sampled. OperateTouch
    /// resets both every 0.5 s and whenever the avatar stops moving.
    /// </summary>
    private float _stuckCheckElapsed = 0f;

    /// <summary>
    /// Start
    /// </summary>
    void Start()
    {
        // Other methods index _item directly by type, so every type the code looks up must be
        // added here. One entry per type also means at most one chair, one woods and one bonfire
        // are held at a time.
        _item.Add(ZalvinorItem.ItemType.CHAIR, new ZalvinorItem.ItemInfo());
        _item.Add(ZalvinorItem.ItemType.WOODS, new ZalvinorItem.ItemInfo());
        _item.Add(ZalvinorItem.ItemType.BONFIRE, new ZalvinorItem.ItemInfo());

        // タップエフェクトのプレハブをロード
        var prefabTouchEffect = Resources.Load<GameObject>("TouchEffect");
        // The effect is instanced once and afterwards only moved and toggled; OnDestroy destroys
        // it together with the avatar.
        _touchEffect = Instantiate(prefabTouchEffect);
        _touchEffect.SetActive(false);    // 初期状態では非表示
        
        _vrmInstance = GetComponent<Vrm10Instance>();
        _animator = GetComponent<Animator>();
        if (_animator == null)
        {
            _animator = gameObject.AddComponent<Animator>();
        }

        // アニメーターで移動と回転を上書きさせる
        var ctrl = Resources.Load<RuntimeAnimatorController>("KsSysAnimController");
        _animator.runtimeAnimatorController = ctrl;
        _animator.updateMode = AnimatorUpdateMode.Normal;   // 通常更新モード

        // ナビゲーションメッシュエージェント
        _agent = GetComponent<NavMeshAgent>();
        if (_agent == null)
        {
            _agent = gameObject.AddComponent<NavMeshAgent>();
        }

        // 当たり判定を調整
        _agent.baseOffset = _BaseOffset;
        _agent.height = ZalvinorUtil.GetAvatarHeight(gameObject);
        _agent.radius = _Radius;

        // アニメーションのスピードで移動する
        _agent.updatePosition = false;
        // With updatePosition false, the agent only plans and tracks nextPosition. OnAnimatorMove
        // moves the transform from root motion and writes it back, while the agent still turns the
        // avatar.
        _agent.updateRotation = true;

        // 初期位置にワープ
        _agent.Warp(_firstPosition);

        // 引っかかりチェックの初期位置を記録
        _stuckCheckPosition = transform.position;

        // 回転を設定
        transform.rotation = _firstRotation;

        // 高さから水に入る時の判定を決める
        _swimHeight = ZalvinorUtil.GetAvatarHeight(gameObject) * 0.670f;
        // Water thresholds scale with the model. For a 1.5 m avatar, swimming starts above 1.005 m
        // of water and the float height is 0.66 m, replacing the 1.2 and 0.8 defaults.
        _floatHeight = ZalvinorUtil.GetAvatarHeight(gameObject) * 0.440f;

        // 名前プレートを付与
        _namePlate = gameObject.AddComponent<ZalvinorAvatarNamePlate>();
        _namePlate.SetPlayerName(_playerName);

        // ヘッドライトを設置
        var prefabHead = Resources.Load<GameObject>("HeadLight");
        _headLight = Instantiate(prefabHead);
        // 上胸のボーンに追従
        Transform upperChest = _animator.GetBoneTransform(HumanBodyBones.UpperChest);
        if (upperChest == null)
        {
            // 上胸のボーンがない場合は胸のボーンに付ける
            upperChest = _animator.GetBoneTransform(HumanBodyBones.Chest);
        }
        // The bone is the parent without keeping world position, so the offset puts the light 8 cm
        // up and 8 cm forward in the upper chest bone's local space.
        _headLight.transform.SetParent(upperChest, false);
        _headLight.transform.localPosition = new Vector3(0, 0.08f, 0.08f);

        // ライトは基本オフ
        foreach (var light in _headLight.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }
    }


    /// <summary>
    /// ライト
    /// </summary>
    public void Light(int mode)
    {
        // Mode 0 turns every light under the head light off, mode 1 turns them on in a warm colour
        // and mode 2 in white. Any other value leaves them unchanged.
        foreach (var light in _headLight.GetComponentsInChildren<Light>(true))
        {
            switch (mode)
            {
                default:
                    break;
                case 0:
                    light.enabled = false;
                    break;
                case 1:
                    light.color = new Color(1f, 0.8f, 0.6f);
                    light.enabled = true;
                    break;
                case 2:
                    light.color = Color.white;
                    light.enabled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// アップデート
    /// </summary>
    private void Update()
    {
        // The water block is looked up by name every frame. When none exists, GetWaterHeight
        // returns 0 and taps ignore the water plane.
        _waterObj = GameObject.Find("WaterBlock_50m");

        // 地面に居る場合は、アイテムの参加判定を行う（複数参加できないように座り中は参加判定しない）
        if(_animCtrl.GetAction(_animator) == ZalvinorAnimController.ActionDef.IDLE)
        {
            // In one pass a Ready slot is started first and a Move slot only becomes Ready. A
            // promoted item therefore acts on a later IDLE frame.
            foreach (ZalvinorItem.ItemType itemType in _item.Keys)
            {
                ZalvinorItem.ItemInfo info = _item[itemType];
                if(info._state == ZalvinorItem.ItemState.Ready)
                {
                    // アイテムの位置と回転へ移動
                    StartCoroutine(ZalvinorUtil.TargetPosition(_animator, _agent, info._item.GetPosition(), 5f));
                    StartCoroutine(ZalvinorUtil.TargetRotate(_animator, _agent, info._item.GetRotation(), 5f));

                    // Action marks the slot as in use until ReleaseItem clears it. SetAnimation
                    // does that for chairs and bonfires whenever locomotion or a new move resumes.
                    info._state = ZalvinorItem.ItemState.Action;
                    _animCtrl.SetAction(_animator, info._item.GetAction());
                    info._item.ActionItem(_animator);

                    // 焚火だったら、がんばって焚火をたく
                    if (itemType == ZalvinorItem.ItemType.BONFIRE)
                    {
                        // Reaching the bonfire only stokes it while woods are held. The woods are
                        // reported as stoked to other players, the fire is stoked locally, and the
                        // woods slot is emptied so new woods can be picked up.
                        if (_item[ZalvinorItem.ItemType.WOODS]._state == ZalvinorItem.ItemState.Action)
                        {
                            GalriRo.ZalvinorAvatarsManager.getInstance().SendFireWoodState(_item[ZalvinorItem.ItemType.WOODS]._item, DralaZo.Location.ItemState.Stoke);

                            // The cast relies on the BONFIRE slot always holding a
                            // ZalvinorItemBonfire.
                            ZalvinorItemBonfire item = (ZalvinorItemBonfire)info._item;
                            item.Stoke();

                            // アイテム確保中
                            ReleaseItem(ZalvinorItem.ItemType.WOODS);
                        }
                    }

                    // たき火だったら持ったことを通知
                    if (itemType == ZalvinorItem.ItemType.WOODS)
                    {
                        // Picking up woods is broadcast so remote avatars show it. The woods stay
                        // in Action until stoked or thrown away.
                        GalriRo.ZalvinorAvatarsManager.getInstance().SendFireWoodState(info._item, DralaZo.Location.ItemState.Pickup);
                    }
                }

                // Move becomes Ready on the next frame that starts idle; SetAnimation also
                // promotes Move slots when the path ends.
                if (info._state == ZalvinorItem.ItemState.Move)
                {
                    info._state = ZalvinorItem.ItemState.Ready;
                }
            }
        }

        // Touch handling runs after item processing, so a slot claimed by a tap this frame is
        // first seen by the item loop next frame.
        OperateTouch(); // タッチな操作を上書きする
        OperateController();    // コントローラの操作を上書きする
    }
    

    /// <summary>
    /// 破棄
    /// </summary>
    void OnDestroy()
    {
        if(_touchEffect != null)
        {
            Destroy(_touchEffect);
        }
    }

    /// <summary>
    /// 観賞に使っているアイテムを破棄する
    /// </summary>
    public void ThrowAwayItem()
    {
        // Other players are told the woods were released before the local slot is cleared, because
        // ReleaseItem nulls the item reference.
        ZalvinorItem.ItemInfo woods = _item[ZalvinorItem.ItemType.WOODS];
        GalriRo.ZalvinorAvatarsManager.getInstance().SendFireWoodState(woods._item, DralaZo.Location.ItemState.Release);

        ReleaseItem(ZalvinorItem.ItemType.WOODS);
    }
    /// <summary>
    /// アイテムを使い終わったので手放す
    /// </summary>
    public void ReleaseItem(ZalvinorItem.ItemType type)
    {
        ZalvinorItem.ItemInfo info = _item[type];
        // Only a slot in Action is released. A slot in None, Move or Ready is left as it is, so
        // calling this on every moving frame is harmless.
        if (info._state != ZalvinorItem.ItemState.Action)
        {
            return;
        }

        if (info._item == null)
        {
            return;
        }

        // The item gets the animator and controller so it can end its own pose. The slot is then
        // emptied so that type can be chosen again.
        info._item.ReleaseItem(_animator, _animCtrl);
        info._item = null;
        info._state = ZalvinorItem.ItemState.None;
    }

    /// <summary>
    /// アクションの設定
    /// </summary>
    public void SetAction(ZalvinorAnimController.ActionDef action)
    {
        _animCtrl.SetAction(_animator, action);
    }

    /// <summary>
    /// アクションの取得
    /// </summary>
    public ZalvinorAnimController.ActionDef GetAction()
    {
        return _animCtrl.GetAction(_animator);
    }

    /// <summary>
    /// 移動とアニメーションの動作制御
    /// アバター移動はアニメーションの反映
    /// 再生位置移動はナビゲーションエージェント
    /// アバター回転はどちらもマージ
    /// </summary>
    private void OperateTouch()
    {
        // No movement, animation or stuck handling happens until the agent is on a NavMesh.
        if (_agent == null || !_agent.isOnNavMesh)
        {
            return;
        }

        // 現在のアクションを記録しておく
        ZalvinorAnimController.ActionDef cur_action = _animCtrl.GetAction(_animator);

        // タッチイベントから移動セット
        bool isMove = SetDestinationToTouch();

        // パス計算中は動作抑止
        if (_agent.pathPending)
        {
            // While a new path is being computed the avatar is held idle; with no new move the
            // current action is kept.
            cur_action = isMove ? ZalvinorAnimController.ActionDef.IDLE : cur_action;
        }
        else
        {
            // パス待機が終わったら現在座標を取得
            float distance = _agent.hasPath ? _agent.remainingDistance : 0f;

            // 到達とみなす
            if (distance < _StopDistance)
            {
                // 待機状態にする
                cur_action = ZalvinorAnimController.ActionDef.IDLE;

                // タップエフェクトを隠す（歩き始めの移動先表示を隠す）
                _touchEffect.SetActive(false);

                // タッチ操作による到達の場合
                if (isMove)
                {
                    // 到達時の向きに移動する
                    Vector3 to_dir = _agent.destination - _agent.transform.position;
                    to_dir.y = 0.0f;
                    // The height difference is dropped so the final turn stays level.
                    Quaternion to_rot = Quaternion.LookRotation(to_dir);
                    StartCoroutine(ZalvinorUtil.TargetRotate(_animator, _agent, to_rot, 5f));
                }
            }
            // 移動中
            else
            {
                // Walk and run switch at different distances. A running avatar keeps running until
                // under 2 m from the goal, while a walking or idle one only starts running from 10
                // m. At 5 m, for example, a runner stays RUN and a walker stays WALK.
                bool isRun = ZalvinorAnimController.ActionDef.RUN == cur_action;

                // 走り中かつ目的地が近い場合
                if (isRun && distance < 2.0f)
                {
                    cur_action = ZalvinorAnimController.ActionDef.WALK;
                }
                // 歩き中かつ目的地が近い場合
                else if (!isRun && 10.0f > distance)
                {
                    cur_action = ZalvinorAnimController.ActionDef.WALK;
                }
                // 目的地が遠い場合
                else
                {
                    cur_action = ZalvinorAnimController.ActionDef.RUN;
                }
            }
        }

        // 引っかかりチェック：移動中（WALK/RUN）かつ0.5秒経過時のみ実施
        if ((cur_action == ZalvinorAnimController.ActionDef.WALK || cur_action == ZalvinorAnimController.ActionDef.RUN))
        {
            _stuckCheckElapsed += Time.deltaTime;
            // Every 0.5 s of walking or running, an avatar that moved less than 0.3 m is pushed
            // 0.2 m forward. For example, 0.1 m of progress in that window triggers the push, but
            // 0.4 m does not.
            if (_stuckCheckElapsed >= 0.5f)
            {
                float moved = Vector3.Distance(_stuckCheckPosition, transform.position);
                if (moved < 0.3f)
                {
                    _agent.transform.position += _agent.transform.forward * 0.2f;
                }
                _stuckCheckPosition = transform.position;
                _stuckCheckElapsed = 0f;
            }
        }
        else
        {
            // 移動していない時はリセット
            _stuckCheckPosition = transform.position;
            _stuckCheckElapsed = 0f;
        }

        // アクションでアニメーションを実施
        SetAnimation(isMove, cur_action);
    }

    /// <summary>
    /// ナビゲーションに移動座標を指示する
    /// </summary>
    private bool SetDestinationToTouch()
    {
        // メインカメラが無い場合は抜ける
        if (Camera.main == null)
        {
            Debug.Log($"mainCamera is null");
            return false;
        }

        // タッチで移動する準備
        if (Touchscreen.current != null)
        {
            // Two touches down at once enter pinch mode, which ends only when both are lifted.
            // Lifting one finger of a pinch therefore does not cause a tap-move.
            if (Touchscreen.current.touches[0].press.IsPressed())
            {
                if (Touchscreen.current.touches[1].press.IsPressed())
                {
                    // ピンチ操作中
                    _pinchOperaton = true;
                    return false;
                }
            }
            if (!Touchscreen.current.touches[0].press.IsPressed())
            {
                if (!Touchscreen.current.touches[1].press.IsPressed())
                {
                    // ピンチ操作をやめた
                    _pinchOperaton = false;
                }
            }
            if (_pinchOperaton)
            {
                // ピンチ操作時には動作抑止
                return false;
            }
        }
        
        // マウスで移動する準備
        bool ret = false;
        // Pointer covers mouse and touch, so after the pinch check a single-finger tap is handled
        // here too.
        if (Pointer.current != null)
        {
            // マウス dwon だと押した瞬間だけ呼ばれるので最初に座標を取る
            if (Pointer.current.press.isPressed)
            {
                if(_pressPosition == Vector2.zero)
                {
                    _pressPosition = Pointer.current.position.ReadValue();
                    _isNoSlide = true;
                }
                else
                {
                    if(Vector2.Distance(_pressPosition, Pointer.current.position.ReadValue()) > 1f)
                    {
                        _isNoSlide = false;
                    }
                }
            }
            // マウスRelease で移動できる
            else
            {
                // The move happens on release, using the press point rather than the release
                // point, and only if the pointer never slid and the press missed the menu.
                if(_isNoSlide && _pressPosition != Vector2.zero)
                {
                    if(!ZalvinorUI.getInstance().IsHitMenu(_pressPosition))
                    {
                        Ray ray = Camera.main.ScreenPointToRay(_pressPosition);

                        // 水面の交点
                        Vector3 waterPoint = Vector3.zero;
                        if(_waterObj != null)
                        {
                            // The water surface is treated as an endless horizontal plane at the
                            // water block's height, intersected by the same tap ray.
                            Plane plane = new Plane(Vector3.up, new Vector3(0, _waterObj.transform.position.y, 0));
                            plane.Raycast(ray, out float enterDist);
                            waterPoint = ray.GetPoint(enterDist);
                        }
                        
                        if (Physics.Raycast(ray, out RaycastHit hit))
                        {
                            Vector3 pos = hit.point;

                            // 水面の場合（当たり判定が無くて大丈夫か）
                            if(waterPoint != Vector3.zero && pos.y < waterPoint.y)
                            {
                                // 水面の上をクリック
                                pos = waterPoint;
                            }

                            // アイテムをクリックした場合
                            if(hit.collider != null && hit.collider.gameObject != null)
                            {
                                ZalvinorItem item = hit.collider.gameObject.GetComponent<ZalvinorItem>();
                                if(item != null)
                                {
                                    // 動ける状態かつアイテムの種類の場合
                                    ZalvinorItem.ItemInfo info = _item[item.GetItemType()];

                                    // アクション中はアクションをキャンセルはしない
                                    if (ZalvinorItem.ItemState.None == info._state)
                                    {
                                        // A slot is only claimed when it is None. A slot already
                                        // in Move, Ready or Action keeps its item, and the tap
                                        // just walks to the hit point.
                                        info._item = item;

                                        // 誰か占領していたら抑止
                                        if (info._item.IsOccupied())
                                        {
                                            // An occupied item cancels the whole tap, including
                                            // the plain walk, and clears the tracked press.
                                            _pressPosition = Vector2.zero;
                                            return false;
                                        }
                                        info._item.TargetOn();

                                        // アイテムに移動開始
                                        info._state = ZalvinorItem.ItemState.Move;

                                        // アイテムの場所を目指す
                                        pos = info._item.GetPosition();
                                    }
                                }
                            }

                            // ナビゲーションメッシュを目指す
                            if (_agent.SetDestination(pos))
                            {
                                // エフェクトを表示
                                _touchEffect.transform.position = pos + new Vector3(0f, 0.1f, 0f);
                                _touchEffect.SetActive(true);
                                ret = true;
                            }
                            // ナビゲーションメッシュを目指せなかった場合
                            else
                            {
                                Debug.Log($"目的地設定失敗★★★");
                            }
                        }
                    }
                }
                // The press is cleared on every release, whether or not a move was made, so the
                // next press starts fresh.
                _pressPosition = Vector2.zero;
            }
        }

        return ret;
    }

    /// <summary>
    /// アニメーションを設定する
    /// </summary>
    private void SetAnimation(bool isMove, ZalvinorAnimController.ActionDef action)
    {
        // 現在のアクションを記録しておく
        ZalvinorAnimController.ActionDef cur_action = _animCtrl.GetAction(_animator);

        // 地面の位置を確定
        Vector3 groundPosition = _agent.transform.position;
        // Ground is found by casting 50 m down on the Default layer, starting 1 m above the
        // avatar. With no hit, the agent's position counts as ground.
        if (Physics.Raycast(transform.position + Vector3.up * 1f, Vector3.down, out RaycastHit hitInfo, 50f, LayerMask.GetMask("Default"))){
            groundPosition = hitInfo.point;
        }else{
            Debug.Log("NavMeshSurfaceの裏側にいる可能性があります。");
        }

        // 水位を高さを取る
        float waterHeight = GetWaterHeight(groundPosition);

        // 水位が泳げる高さの場合
        if (_swimHeight < waterHeight)
        {
            // アクションを浮かせる
            if(ZalvinorAnimController.ActionDef.WALK == action || ZalvinorAnimController.ActionDef.RUN == action)
            {
                // 歩いたり走ったりしていたら、泳ぎに切り替える
                action = ZalvinorAnimController.ActionDef.SWIM;
                // Swimming raises the agent by depth minus float height, and Max keeps the offset
                // from going negative. For example, 1.2 m of water with a 0.66 m float height
                // gives a 0.54 m offset.
                _agent.baseOffset = Mathf.Max(0, waterHeight - _floatHeight);
            }
            else
            {
                // 動いていない、または他のアクション中は、浮かせるだけ
                action = ZalvinorAnimController.ActionDef.FLOAT;
                // Floating subtracts the larger swim threshold, so a still avatar sits lower. In
                // the same 1.2 m of water the offset is 1.2 - 1.005 = 0.195 m.
                _agent.baseOffset = Mathf.Max(0, waterHeight - _swimHeight);
            }
        }
        // 接地していたらnavメッシュを反映する
        else
        {
            _agent.baseOffset = _BaseOffset;
        }

        // アクション得意的なアニメーションか、移動要求があった場合
        if ((ZalvinorAnimController.ActionDef.RUN == cur_action 
            || ZalvinorAnimController.ActionDef.WALK == cur_action 
            || ZalvinorAnimController.ActionDef.IDLE == cur_action
            || ZalvinorAnimController.ActionDef.FLOAT == cur_action
            || ZalvinorAnimController.ActionDef.SWIM == cur_action) 
        | isMove)
        {
            // アクションの変更がある場合
            if (cur_action != action)
            {
                // This block runs for idle, walk, run, float or swim, or for any action when a
                // move was requested this frame, so a tap lets a seated or stoking avatar get up.
                // The controller is written only when the action actually changes.
                _animCtrl.SetAction(_animator, action);

                // 到達が確定したらナビ情報をリセット
                bool isStop = false;
                if (!_agent.pathPending)
                {
                    float distance = _agent.hasPath ? _agent.remainingDistance : 0f;
                    // Arrival means no pending path and under 0.3 m left; 0.25 m remaining counts
                    // as arrived.
                    isStop = distance < _StopDistance;
                }
                if (isStop)
                {
                    // パスがクリアされた直後にリセット確認を行うので、
                    // ResetPath()とNavigationAnchorMove()が迷子等の理由で通らないと永遠に到着できない
                    _agent.ResetPath();

                    // タップエフェクトを隠す
                    _touchEffect.SetActive(false);

                    // アイテムへの到着判定（アイテムの情報参照を持っていても、ResetPath()されていたら目的地についているはずである）
                    foreach (ZalvinorItem.ItemInfo item in _item.Values)
                    {
                        // Arrival also turns a Move slot Ready, so Update starts that item's
                        // action once the avatar is idle.
                        if (ZalvinorItem.ItemState.Move == item._state && item._item != null)
                        {
                            Debug.Log($"アクション位置に到達");
                            item._state = ZalvinorItem.ItemState.Ready;
                        }
                    }
                }
            }

            // 移動したら受け取っている場合は座席やごみを離す
            ReleaseItem(ZalvinorItem.ItemType.CHAIR);
            // These calls run on every such frame, but ReleaseItem ignores slots not in Action.
            // Held woods are not released here, so they are carried while walking.
            ReleaseItem(ZalvinorItem.ItemType.BONFIRE);
        }
    }

    /// <summary>
    /// コントローラー操作
    /// </summary>
    private bool OperateController()
    {
        // メインカメラが無い場合は抜ける
        if (Camera.main == null)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// 指定座標の水位高さから水面に居るかを判定する
    /// </summary>
    private float GetWaterHeight(Vector3 position)
    {
        // 水位が水面より下の空間に居たら泳ぐ指示をする
        if (_waterObj != null && position.y < _waterObj.transform.position.y)
        {
            // Depth is how far the point lies below the water block. With water at y=2 and ground
            // at y=0.5 it is 1.5, and anything at or above the surface gives 0.
            return _waterObj.transform.position.y - position.y;
        }

        return 0f;
    }

    /// <summary>
    /// ローカルプレイヤーか判定
    /// </summary>
    public bool IsLocalPlayer() {
        return true;
    }

    /// <summary>
    /// プレイヤー名の取得
    /// </summary>
    public string GetPlayerName() {
        return _playerName;
    }

    /// <summary>
    /// プレイヤーの画像取得
    /// </summary>
    public Texture2D GetAvatarImage()
    {
        return _image;
    }

    /// <summary>
    /// アニメーションにまかせて移動した場合等に呼ばれる
    /// </summary>
    void OnAnimatorMove()
    {
        ZalvinorAnimController.ActionDef cur_action = _animCtrl.GetAction(_animator);
        // The UI update and the location send further down happen on every animator move,
        // including while seated. A DRINK or PICKUP action is reported once before ResetTrigger at
        // the end reverts it.
        ZalvinorUI.getInstance().UpdateAction(cur_action, _animator);
        switch (cur_action)
        {
            // ローカルアバターは人称通知だけ行うので、アバター位置の更新はしない
            case ZalvinorAnimController.ActionDef.SIT:
            // Seated and stoking avatars stay where the item placed them, ignoring root motion.
            case ZalvinorAnimController.ActionDef.STOKE:
                break;

            // 移動アクション
            default:
                // ナビゲーションエージェントはアニメーションから独立させる
                var position = _animator.rootPosition;
                // Horizontal position comes from root motion and height from the agent's next
                // position. The result is written back to the agent so its planning starts from
                // where the avatar really is.
                position.y = _agent.nextPosition.y;
                transform.position = position;

                // ナビゲーションエージェントの位置をスタートとして、現在地を反映する
                _agent.nextPosition = transform.position;

                // NavMesh上にマージンをかけた座標を求める
                Vector3 checkPos = _agent.nextPosition;
                checkPos.y -= _agent.baseOffset;
                // The point is snapped to the nearest NavMesh point within one agent radius.
                // baseOffset is removed before sampling and added back after, so a floating avatar
                // keeps its raised height. With no NavMesh point that close, the root-motion
                // position stands.
                if (NavMesh.SamplePosition(checkPos, out NavMeshHit hit, _agent.radius, NavMesh.AllAreas))
                {
                    // 接地誤差分を反映した座標に移動する
                    Vector3 targetPosition = hit.position;
                    targetPosition.y += _agent.baseOffset;
                    transform.position = targetPosition;
                }

                // 目的地に向かって回転させる
                if (_agent.desiredVelocity.sqrMagnitude > 0.1f)
                {
                    Vector3 dir = _agent.desiredVelocity;
                    dir.y = 0;
                    Quaternion targetRot = Quaternion.LookRotation(dir);
                    // Turning happens only when desired speed exceeds about 0.32 m/s (squared
                    // 0.1). Slerp by deltaTime × 6 closes part of the gap each frame, about 10% at
                    // 60 fps.
                    transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.deltaTime * 6f);
                }
                break;
        }

        // 自分がいまどこに居るかシステムを通じて送る
        GalriRo.ZalvinorAvatarsManager.getInstance().SendMyLocation(transform.position, transform.rotation, cur_action);

        // アクション状態を戻す
        _animCtrl.ResetTrigger(_animator);
    }
}
