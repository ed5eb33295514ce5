/*
 * Represents another player's avatar whose position, rotation, action and face angle are pushed in
 * from outside through UpdateLocation and SetFaceAngle. Start sets up the Animator and a
 * NavMeshAgent with automatic movement off, adds a name plate and a head light under the chest
 * bone, derives swim and float heights from the avatar height, and applies the first action.
 * UpdateLocation writes the transform, measures water depth under the avatar to set the agent's
 * base offset, and changes the action; changing to or from SIT claims or frees a chair below.
 * Update reapplies the last received action whenever the animator reports another one. LateUpdate
 * turns neck and head toward the received angles and eases them back to forward after _keepTime
 * seconds without a new angle.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

[RequireComponent( typeof( NavMeshAgent ) )]
[RequireComponent( typeof( Animator ) )]
public class ZalvinorAvatarRemote : MonoBehaviour, IZalvinorAvatarBase
{
    [Header("メッシュ設定")]
    [SerializeField] private float _Radius = 0.3f;                   //水平方向の物体の半径
    [SerializeField] private float _BaseOffset = 0.0f;               //三次元メッシュに対するエージェントメッシュのオフセット値（Y軸のみ）

    // アニメーター
    private Animator _animator;
    // ナビゲーションエージェント
    private NavMeshAgent _agent;
    /// <summary>
    /// Created with the component so GetAnimController can hand it out at any time; it reads and
    /// writes the action on the Animator passed to it.
    /// </summary>
    private ZalvinorAnimController _animCtrl = new ZalvinorAnimController();

    public Vector3 _firstPosition;
    public Quaternion _firstRotation;
    public ZalvinorAnimController.ActionDef _firstAction;
    public string  _playerName;
    public string _playerId;
    public Texture2D _image;
    private ZalvinorAvatarNamePlate _namePlate;
    private GameObject _headLight;
    private ZalvinorAnimController.ActionDef _currentAction;
    private float _swimHeight = 1.2f;
    private float _floatHeight = 0.8f;
    private ZalvinorItem _sittingChair;
    private GameObject _waterObj;
    /// <summary>
    /// Seconds after the last SetFaceAngle before the head starts easing back to forward;
    /// _resetSpeed is the rate of that easing.
    /// </summary>
    private readonly float _keepTime = 10.0f;
    private readonly float _resetSpeed = 5.0f;
    private float _yaw;
    private float _pitch;
    private float _idleTime;

    // Start is called before the first frame update
    void Start()
    {
        _animator = GetComponent<Animator>();
        if( _animator == null )
        {
            _animator = gameObject.AddComponent<Animator>();
        }
        // Any controller the avatar already had is replaced by the one loaded from Resources.
        RuntimeAnimatorController animatorController = Resources.Load<RuntimeAnimatorController>("KsSysAnimController");
        _animator.runtimeAnimatorController = animatorController;
        _animator.updateMode = AnimatorUpdateMode.Normal;
        _agent = GetComponent<NavMeshAgent>();
        if (_agent == null)
        {
            _agent = gameObject.AddComponent<NavMeshAgent>();
        }
        _agent.baseOffset = _BaseOffset;
        _agent.height = ZalvinorUtil.GetAvatarHeight(gameObject);
        _agent.radius = _Radius;
        // With both turned off the transform moves only where UpdateLocation writes it.
        _agent.updatePosition = false; /// ナビゲーションエージェントによるオブジェクトの自動位置更新を無効にする
        _agent.updateRotation = false; /// ナビゲーションエージェントによるオブジェクトの自動回転を無効にする
        _agent.transform.rotation = _firstRotation;
        _agent.Warp(_firstPosition);

        _namePlate = gameObject.AddComponent<ZalvinorAvatarNamePlate>();
        _namePlate.SetPlayerName( _playerName );

        // ヘッドライトのプレハブ
        GameObject light = Resources.Load<GameObject>("HeadLight");
        // プレハブからインスタンス
        _headLight = Instantiate(light);
        Transform upperChest = _animator.GetBoneTransform(HumanBodyBones.UpperChest);
        if (upperChest == null)
        {
            // 上胸のボーンがない場合は胸のボーンに付ける
            upperChest = _animator.GetBoneTransform(HumanBodyBones.Chest);
        }
        // worldPositionStays false keeps the prefab's local pose relative to the bone, so the next
        // line places it 0.08 up and 0.08 forward of that bone.
        _headLight.transform.SetParent(upperChest, false);

        // 上胸にプレハブを配置
        _headLight.transform.localPosition = new Vector3(0, 0.08f, 0.08f);
        // includeInactive true also switches off lights on inactive children.
        Light[] lights = _headLight.GetComponentsInChildren<Light>(true);

        // 光源で最初に明かりを消す
        foreach (Light l in lights)
        {
            l.enabled = false;
        }

        // 着水高度算出（高さ×0.67）
        _swimHeight = ZalvinorUtil.GetAvatarHeight(gameObject) * 0.67f;
        // 浮く高度算出（高さ×0.44）
        _floatHeight = ZalvinorUtil.GetAvatarHeight(gameObject) * 0.44f;
        // Setting _currentAction first means Update sees no difference and does not reapply the
        // action again.
        _currentAction = _firstAction;
        ChangeAction( _firstAction );
    }

    // ヘッドライトを点ける
    public void Light(int mode)
    {
        // ヘッドライトを光らせるプレハブを探す
        Light[] lights = _headLight.GetComponentsInChildren<Light>(true);

        // 光源の処理
        foreach (Light l in lights)
        {
            // Mode 0 turns the lights off, 1 turns them on warm, 2 turns them on white; any other
            // value leaves them unchanged.
            switch (mode)
            {
                case 0:
                    l.enabled = false;
                    break;
                case 1:
                    l.color = new Color(1f, 0.8f, 0.6f); // オレンジに近い白
                    l.enabled = true;
                    break;
                case 2:
                    l.color = Color.white;
                    l.enabled = true;
                    break;
                default:
                    break;
            }
        }
    }

    // 座っていた椅子を空ける
    void OnDestroy()
    {
        if (_sittingChair != null)
        {
            _sittingChair.SetOccupied(false);
        }
    }

    // Update is called once per frame
    void Update()
    {
        // The water is looked up by name every frame; when it is missing, GetWaterHeight returns 0
        // and the avatar is treated as dry.
        _waterObj = GameObject.Find("WaterBlock_50m");

        // Restores the last received action whenever the animator reports a different one.
        if (_animCtrl.GetAction(_animator) != _currentAction )
        {
            ChangeAction(_currentAction);
        }
    }

    /// <summary>
    /// アバターのアニメーションを制御するオブジェクトを取得する
    /// </summary>
    /// <returns>アニメーション制御オブジェクト</returns>
    public ZalvinorAnimController GetAnimController()
    {
        return _animCtrl;
    }

    /// <summary>
    /// 水面からの距離を取得する関数
    /// </summary>
    /// <param name="position">判定座標</param>
    /// <returns>距離（＋の値で水面に沈む）</returns>
    private float GetWaterHeight(Vector3 position)
    {
        // Example: with the water surface at y 2 and the point at y 0.5 the result is 1.5; a point
        // at or above the surface gives 0.
        if (_waterObj != null)
        {
            if (position.y < _waterObj.transform.position.y)
            {
                return (_waterObj.transform.position.y - position.y);
            }
        }
        return 0.0f;
    }

    public bool IsLocalPlayer()
    {
        return false;
    }
    public string GetPlayerName() 
    {
        return _playerName;
    }
    public Texture2D GetAvatarImage()
    {
        return _image;
    }

    public void SetFaceAngle( float yaw, float pitch )
    {
        _yaw = yaw;
        _pitch = pitch;
        // A new angle restarts the idle timer, so easing back to forward waits another _keepTime
        // seconds.
        _idleTime = 0.0f;
    }

    private void LateUpdate()
    {
        ZalvinorAnimController.ActionDef currentAction = _animCtrl.GetAction( _animator );
        // While idle or sitting the head follows both yaw and pitch; during any other action it
        // follows only pitch.
        if( (currentAction == ZalvinorAnimController.ActionDef.IDLE ) || (currentAction == ZalvinorAnimController.ActionDef.SIT ) )
        {
            if( (_animator != null) && _animator.isHuman )
            {
                // 現在の前方方向
                Vector3 baseForward = _agent.transform.forward;
                // 目標向き
                Vector3 targetForward = (Quaternion.Euler( _pitch, _yaw, 0 ) * Vector3.forward );
                baseForward.y = 0;
                targetForward.y = 0;
                baseForward.Normalize();
                targetForward.Normalize();

                // Example: body facing 0° and received yaw 80° gives 80, clamped to 45 and halved
                // to 22.5. Neck and head each turn that much, 45° in total, and a pitch of 30
                // likewise becomes 15 on each bone.
                float rotationAngleY = Vector3.SignedAngle(baseForward, targetForward, Vector3.up);    // 水平方向
                rotationAngleY = Mathf.Clamp(rotationAngleY, -45.0f, 45.0f) / 2;
                float rotationAngleX = _pitch / 2;  // 垂直方向
                // LateUpdate runs after the Animator has posed the bones for this frame, so
                // multiplying onto localRotation adds the turn on top of the animated pose.
                Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                // ある軸に回転を足すと、他の軸に影響する場合がある。LookRotationでなくEulerの方が良さそうに見える。
                neck.localRotation = neck.localRotation * Quaternion.Euler(rotationAngleX, rotationAngleY, 0);
                head.localRotation = head.localRotation * Quaternion.Euler(rotationAngleX, rotationAngleY, 0);

            }
        }
        // 上下だけは常に見る
        else if ((_animator != null) && _animator.isHuman)
        {
            float rotationAngleX = _pitch / 2;

            Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
            Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);

            // ある軸に回転を足すと、他の軸に影響する場合がある。LookRotationでなくEulerの方が良さそうに見える。
            neck.localRotation = neck.localRotation * Quaternion.Euler(rotationAngleX, 0, 0);
            head.localRotation = head.localRotation * Quaternion.Euler(rotationAngleX, 0, 0);
        }

        _idleTime += Time.deltaTime;
        // Once the timer passes _keepTime the angles are eased on every frame. The timer is reset
        // only when ResetLookToTarget reports they have arrived.
        if(_idleTime >= _keepTime)
        {
            if(ResetLookToTarget() == true )
            { 
                _idleTime = 0.0f;
            }
        }
    }
    private bool ResetLookToTarget()
    {
        // 常に前を向く
        float yaw = _agent.transform.eulerAngles.y;
        float pitch = 0.0f;

        // 1 - exp(-speed·dt) keeps the easing independent of frame rate. At speed 5 and 60 fps the
        // factor is about 0.08, so about 8% of the remaining gap closes per frame.
        _yaw = Mathf.LerpAngle(_yaw, yaw, 1f - Mathf.Exp(-_resetSpeed * Time.deltaTime));
        _pitch = Mathf.Lerp(_pitch, pitch, 1f - Mathf.Exp(-_resetSpeed * Time.deltaTime));

        ZalvinorAnimController.ActionDef currentAction = _animCtrl.GetAction(_animator);
        if ((currentAction == ZalvinorAnimController.ActionDef.IDLE) || (currentAction == ZalvinorAnimController.ActionDef.SIT))
        {
            if ((_animator != null) && _animator.isHuman)
            {
                // 現在の前方方向
                Vector3 angle = _agent.transform.forward;
                angle.y = 0;

                angle.Normalize();

                Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                // ある軸に回転を足すと、他の軸に影響する場合がある。LookRotationでなくEulerの方が良さそうに見える。
                neck.localRotation = neck.localRotation * Quaternion.Euler(angle);
                head.localRotation = head.localRotation * Quaternion.Euler(angle);
            }
        }

        // DeltaAngle handles wrap-around, so a yaw of 359.995 counts as equal to 0; true is
        // returned only when both angles are within 0.01°.
        if (Mathf.Abs(Mathf.DeltaAngle(_yaw, yaw)) < 0.01f && Mathf.Abs(Mathf.DeltaAngle(_pitch, pitch)) < 0.01f)
        {
            return true;
        }

        return false;

    }

    /// <summary>
    /// 位置を更新する
    /// </summary>
    /// <param name="position">位置</param>
    /// <param name="rotation">向き</param>
    /// <param name="action">アクション</param>
    public void UpdateLocation(Vector3 position, Quaternion rotation, ZalvinorAnimController.ActionDef action)
    {
        // Written straight to the transform, since the agent's automatic updates are off.
        transform.position = position;
        transform.rotation = rotation;
        _currentAction = action;

        // 元々の位置から下方向（down）へ50mのレイで足元の地面を求める
        RaycastHit hit;
        Vector3 origin = _agent.transform.position;

        // The ray starts 1 m above the new position and looks 50 m down on the Default layer only.
        // On a miss, origin stays at the transform position that was just written.
        if (Physics.Raycast(transform.position + Vector3.up * 1.0f, Vector3.down, out hit, 50.0f, LayerMask.GetMask("Default")))
        {
            origin = hit.point;
        }
        else
        {
            Debug.Log("NavMeshSurfaceの裏側にいる可能性があります。");
        }


        // 位置_y水面　計算処理
        float water = GetWaterHeight(origin);

        // Example for a 1.8 m avatar (swim 1.206, float 0.792): water 1.5 m deep raises the offset
        // to 0.708 when swimming and to 0.294 otherwise. Water 1.0 m deep keeps _BaseOffset.
        if (_swimHeight < water)
        {
            if (ZalvinorAnimController.ActionDef.SWIM == action)
            {
                _agent.baseOffset = Mathf.Max(0.0f, water - _floatHeight);
            }
            else
            {
                _agent.baseOffset = Mathf.Max(0.0f, water - _swimHeight);
            }
        }
        else
        {
            _agent.baseOffset = _BaseOffset;
        }

        ChangeAction(action);
    }

    /// <summary>
    /// アニメーションのアクションを変更する
    /// </summary>
    /// <param name="action">アニメーション</param>
    public void ChangeAction(ZalvinorAnimController.ActionDef action)
    {
        // 設定済みのアクション指定なら何も処理しない
        if (_animCtrl.GetAction(_animator) == action)
        {
            return;
        }

        // The early return above means the chair search below runs only on a change into SIT, not
        // on a repeated SIT.
        _animCtrl.SetAction(_animator, action);

        if (action == ZalvinorAnimController.ActionDef.SIT)
        {
            // The ray starts 0.5 m above the avatar and has no length limit; the first collider
            // hit counts as the chair only if it carries a ZalvinorItem.
            Ray ray = new Ray(gameObject.transform.position + Vector3.up * 0.5f, Vector3.down);
            RaycastHit hit;
            if (Physics.Raycast(ray, out hit))
            {
                if (hit.collider != null && hit.collider.gameObject != null)
                {
                    _sittingChair = hit.collider.gameObject.GetComponent<ZalvinorItem>();
                    if (_sittingChair != null)
                    {
                        _sittingChair.SetOccupied(true);
                    }
                }
            }
        }
        else if (_sittingChair != null)
        {
            _sittingChair.SetOccupied(false);
            _sittingChair = null;
        }
    }
}
