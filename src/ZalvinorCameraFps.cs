/*
 * Drives a first-person camera pinned to a humanoid avatar's eyes. Pointer drags turn it within
 * limits around the body's heading, idle time or a change of action eases it back, and the angles
 * are sent on so others see where the avatar faces. ResetPosition, reached through SetTarget,
 * caches the target's components and seeds _yaw and _pitch. Update reads input and calls Rotate or
 * ResetLookToTarget, which both write those shared angles. LateUpdate then re-seats the camera on
 * the eye bones after animation and bends neck and head by the same angles.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

public class ZalvinorCameraFps : MonoBehaviour
{
    [Header("ターゲット設定")]
    [SerializeField] private GameObject _target;
    private NavMeshAgent _agent;
    private Animator _animator;
    private ZalvinorAvatarLocal _avatar;
    private ZalvinorAnimController.ActionDef _currentAction;

    // マウス感度
    float _sensitivity = 0.2f; // カメラ回転の感度最大値

    /// <summary>
    /// Seconds without a drag before the view starts easing back to the body's heading.
    /// </summary>
    private readonly float _keepTime = 10f;
    /// <summary>
    /// Rate for the exponential ease in ResetLookToTarget; larger values close the gap faster.
    /// </summary>
    private readonly float _resetSpeed = 5f; // カメラリセットの速度
    /// <summary>
    /// Largest yaw, in degrees, the camera may turn away from the body's facing in either
    /// direction.
    /// </summary>
    private readonly float _maxCameraYaw = 60;

    /// <summary>
    /// Camera angles in degrees, shared by Rotate, ResetLookToTarget and LateUpdate; pitch is kept
    /// in the -180..180 form so clamping and halving work.
    /// </summary>
    private float _yaw;
    private float _pitch;

    // ドラッグ時の座標
    private Vector2 _lastPointerPosition;
    private bool _dragging = false; // ドラッグ中かどうか
    /// <summary>
    /// Set only at the end of ResetPosition; while false, ResetLookToTarget reports done without
    /// touching the angles.
    /// </summary>
    private bool bInitialized = false;

    /// <summary>
    /// Chooses the drag direction and whether dragging also turns the body; see Rotate.
    /// </summary>
    private bool _bActive = false;
    /// <summary>
    /// Seconds since the pointer was last pressed while not drinking.
    /// </summary>
    private float _idleTime = 0f;

    // プレイヤーID
    string _playerId = null;

    public void SetActive(bool bActive)
    {
        _bActive = bActive;
    }

    public void SetTarget(GameObject target)
    {
        // Cleared first so that a null target leaves the camera uninitialized, since ResetPosition
        // returns early then.
        bInitialized = false;
        _target = target;
        ResetPosition();
    }

    public void ResetPosition()
    {
        if (_target == null) return;
        _agent = _target.GetComponent<NavMeshAgent>();
        _animator = _target.GetComponent<Animator>();
        _avatar = _target.GetComponent<ZalvinorAvatarLocal>();
        if (_avatar != null)
        {
            _playerId = _avatar._playerId;
            _currentAction = _avatar.GetAction();
        }

        // アイキャッチポイント設定
        Transform leftEye = _animator.GetBoneTransform(HumanBodyBones.LeftEye);
        Transform rightEye = _animator.GetBoneTransform(HumanBodyBones.RightEye);
        // If either eye bone is missing, both use the head bone, so the midpoint below is the head
        // position itself; e.g. eyes at (0.03, 1.6, 0.1) and (-0.03, 1.6, 0.1) give (0, 1.6, 0.1).
        if (leftEye == null || rightEye == null)
        {
            // 目のボーンがない場合は頭のボーンを使う
            leftEye = rightEye = _animator.GetBoneTransform(HumanBodyBones.Head);
        }

        // この2つの中央にカメラをセットする
        Vector3 cameraPos = (leftEye.position + rightEye.position) * 0.5f;
        transform.position = cameraPos;
        transform.rotation = _target.transform.rotation;
        // Clearing drag state makes the next press start a fresh drag instead of rotating by a
        // delta from a stale pointer position.
        _lastPointerPosition = Vector2.zero;
        _dragging = false;

        _yaw = _target.transform.eulerAngles.y;
        _pitch = transform.localEulerAngles.x;
        // Euler angles run 0..360, so a pitch of 350 becomes -10 here, which keeps the later ±45
        // clamp and the halving in LateUpdate correct.
        if (_pitch > 180f) _pitch -= 360f;

        bInitialized = true;
    }

    void Update()
    {
        if (_target == null) return;
        if (Pointer.current != null)
        {
            // Pressing while drinking is treated like a release, so the view resets instead of
            // turning.
            if (Pointer.current.press.isPressed && !ZalvinorStateManager.getInstance(_animator).Drinking)
            {
                // The first pressed frame only records the pointer; rotation starts on the next
                // frame, so the first delta is not measured from an old position.
                if (!_dragging)
                {
                    // ドラッグ開始
                    _dragging = true;
                    _lastPointerPosition = Pointer.current.position.ReadValue();
                }
                else
                {
                    Rotate(Pointer.current.position.ReadValue());
                    GalriRo.ZalvinorAvatarsManager.getInstance().SendFaceAngle(_playerId, _yaw, _pitch);
                    if (_avatar != null)
                    {
                        _currentAction = _avatar.GetAction();
                    }
                }
                _idleTime = 0f;
            }
            else
            {
                // ドラッグ終了
                _dragging = false;

                // After _keepTime seconds idle, or at once while drinking, ResetLookToTarget is
                // called each frame; the timer restarts only when it reports the view has settled.
                _idleTime += Time.deltaTime;
                if (_idleTime >= _keepTime || ZalvinorStateManager.getInstance(_animator).Drinking)
                {
                    // 10秒間操作が無かった場合の処理
                    if (ResetLookToTarget())
                    {
                        _idleTime = 0f;
                    }
                }
                // _currentAction is refreshed only while dragging, so once the avatar's action
                // differs from it the view keeps easing back on every released frame, regardless
                // of the idle timer.
                if (_avatar != null)
                {
                    // 行動状態が変化した場合の処理
                    if (_currentAction != _avatar.GetAction())
                    {
                        if (ResetLookToTarget())
                        {
                            _idleTime = 0f;
                        }
                    }
                }
            }
        }
        // Update places the camera at the head each frame, raised 0.2 along its own up axis while
        // swimming; LateUpdate later moves it to the eye midpoint.
        if(ZalvinorAnimController.ActionDef.SWIM == _avatar.GetAction())
        {
            transform.position = ZalvinorUtil.GetHeadPosition(_target) + transform.up * 0.2f;
        }
        else
        {
            transform.position = ZalvinorUtil.GetHeadPosition(_target);
        }
    }
    /// <summary>
    /// Runs after animation, so the eye bones are in their posed positions and the neck and head
    /// rotations added below sit on top of this frame's pose.
    /// </summary>
    private  void LateUpdate() 
    {
        if (_target == null) return;
        // アイキャッチポイント設定
        Transform leftEye = _animator.GetBoneTransform(HumanBodyBones.LeftEye);
        Transform rightEye = _animator.GetBoneTransform(HumanBodyBones.RightEye);
        if (leftEye == null || rightEye == null)
        {
            // 目のボーンがない場合は頭のボーンを使う
            leftEye = rightEye = _animator.GetBoneTransform(HumanBodyBones.Head);
        }

        // この2つの中央にカメラをセットする
        Vector3 cameraPos = (leftEye.position + rightEye.position) * 0.5f;
        transform.position = cameraPos;

        // While drinking, the view follows the left eye tilted 20 degrees about X; for walk, run
        // and swim the switch below overwrites this with the plain eye rotation.
        if (ZalvinorStateManager.getInstance(_animator).Drinking)
        {
            transform.rotation = leftEye.rotation * Quaternion.Euler(20f, 0f, 0f);
        }

        switch (_avatar.GetAction())
        {
            // In motion the camera simply takes the left eye's rotation, so it follows the
            // animated head.
            case ZalvinorAnimController.ActionDef.WALK:
            case ZalvinorAnimController.ActionDef.RUN:
            case ZalvinorAnimController.ActionDef.SWIM:
                transform.rotation = leftEye.rotation;
                break;
            // Seated, the camera's horizontal offset from the body, clamped to ±45 and halved, is
            // split between neck and head along with half the pitch; e.g. a camera 30 degrees
            // right of the body gives 15 degrees of yaw on each bone, 30 in all.
            case ZalvinorAnimController.ActionDef.SIT:
            case ZalvinorAnimController.ActionDef.GROUND_SIT:
                if (_animator != null && _animator.isHuman)
                {
                    Vector3 targetForward = _target.transform.forward;
                    Vector3 cameraForward = transform.forward;
                    targetForward.y = 0f;
                    cameraForward.y = 0f;
                    targetForward.Normalize();
                    cameraForward.Normalize();

                    float yaw = Vector3.SignedAngle(targetForward, cameraForward, Vector3.up);
                    yaw = Mathf.Clamp(yaw, -45f, 45f) / 2f;

                    float pitch = _pitch / 2;
                    Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                    Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                    neck.localRotation *= Quaternion.Euler(pitch, yaw, 0);
                    head.localRotation *= Quaternion.Euler(pitch, yaw, 0);
                }
                break;
            // Other actions bend only pitch, half on the neck and half on the head, so a pitch of
            // 20 tilts each by 10.
            default:
                if (_animator != null && _animator.isHuman)
                {
                    float pitch = _pitch / 2;
                    Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                    Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                    neck.localRotation *= Quaternion.Euler(pitch, 0, 0);
                    head.localRotation *= Quaternion.Euler(pitch, 0, 0);
                }
                break;
        }
    }


    /// <summary>
    /// Turns pointer movement in pixels into degrees at 0.2 per pixel, so a 50-pixel move changes
    /// the angle by 10; when _bActive is set, both axes are inverted.
    /// </summary>
    private void Rotate(Vector2 currentPosition)
    {
        Vector2 delta = currentPosition - _lastPointerPosition;
        _lastPointerPosition = currentPosition;

        if(_bActive)
        {
            _yaw -= delta.x * _sensitivity;
            _pitch += delta.y * _sensitivity;
        }
        else
        {
            _yaw += delta.x * _sensitivity;
            _pitch -= delta.y * _sensitivity;
        }
        // Pitch is held within ±45 degrees.
        _pitch = Mathf.Clamp(_pitch, -45f, 45f);

        // 差に制限をかける
        float refYaw = _target.transform.eulerAngles.y;
        // Yaw is limited relative to the body rather than absolutely: with the body at 350 and
        // _yaw at 60, DeltaAngle gives 70, clamped to 60, so _yaw becomes 410, the same direction
        // as 50.
        float deltaYaw = Mathf.DeltaAngle(refYaw, _yaw);
        _yaw = refYaw + Mathf.Clamp(deltaYaw, -_maxCameraYaw, _maxCameraYaw);

        // When a NavMeshAgent is present and the avatar is not walking or running, an active
        // camera also turns the agent's transform to the new yaw, keeping body and view aligned.
        if (_agent != null)
        {
            var action = _avatar.GetAction();
            // 走行と歩行中はカメラ操作で体制を変えない
            if (action != ZalvinorAnimController.ActionDef.WALK && action != ZalvinorAnimController.ActionDef.RUN)
            {
                if (_bActive)
                {
                    _agent.transform.rotation = Quaternion.Euler(0, _yaw, 0);
                }
            }
        }
        transform.rotation = Quaternion.Euler(_pitch, _yaw, 0);
    }

    /// <summary>
    /// Eases yaw toward the body's heading and pitch toward level by a frame-rate independent
    /// fraction 1 - e^(-5·dt); at 60 fps that is about 0.08, so roughly 8% of the remaining gap
    /// closes per frame. It returns true once both are within 0.01 degrees; otherwise it sends the
    /// angles and returns false, so callers keep calling it.
    /// </summary>
    public bool ResetLookToTarget()
    {
        // Before ResetPosition has run there is nothing to ease, and true lets callers clear their
        // idle timers.
        if(!bInitialized)return true;

        float targetYaw = _target.transform.eulerAngles.y;
        float targetPitch = 0f;

        _yaw = Mathf.LerpAngle(_yaw, targetYaw, 1f-Mathf.Exp(-_resetSpeed * Time.deltaTime));
        _pitch = Mathf.Lerp(_pitch, targetPitch, 1f - Mathf.Exp(-_resetSpeed * Time.deltaTime));
        transform.rotation = Quaternion.Euler(_pitch, _yaw, 0);
        // 歩行・走行中は首と頭の回転を補正する
        var action = _avatar.GetAction();
        switch (action)
        {
            case ZalvinorAnimController.ActionDef.WALK:
            case ZalvinorAnimController.ActionDef.RUN:
                if (_animator != null && _animator.isHuman)
                {
                    Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                    Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                    neck.localRotation *= Quaternion.Euler(_target.transform.forward);
                    head.localRotation *= Quaternion.Euler(_target.transform.forward);
                }
                break;
        }

        if (Mathf.Abs(Mathf.DeltaAngle(_yaw, targetYaw)) < 0.01f &&
            Mathf.Abs(Mathf.DeltaAngle(_pitch, targetPitch)) < 0.01f)
        {
            return true;
        }
        GalriRo.ZalvinorAvatarsManager.getInstance().SendFaceAngle(_playerId, _yaw, _pitch);
        return false;
    }
}
