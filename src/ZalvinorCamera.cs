/*
 * Orbits a third-person camera around a target, driven by the gamepad right stick and shoulder
 * buttons, mouse wheel, pointer drag and two-finger pinch. The orbit angles live in
 * _beginPosCamera: ResetPosition sets them from the target's heading, and MoveCamera adds each
 * frame's input to them before placing the camera on a sphere of radius _distance around a point
 * _offset above the target. A sphere cast from that point toward the camera pulls the camera in
 * front of any collider in between. Update does nothing until a target is set.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class ZalvinorCamera : MonoBehaviour
{
    [Header("ターゲット設定")]
    [SerializeField] private Transform _target;

    [SerializeField] private float _offset = 1.0f;

    [Header("距離の設定")]
    [SerializeField] private float _distance = 5.0f;    // 現在の距離
    [SerializeField] private float _minDistance = 2.0f; // ここより近づかない
    [SerializeField] private float _maxDistance = 15.0f; // ここより離れない

    [Header("速度の設定")]
    [SerializeField] private float _zoomSpeed = 1.0f;     // ズーム速度

    // 角度
    float x = 0.0f;
    float y = 0.0f;
    /// <summary>
    /// x holds the yaw and y the pitch in degrees; MoveCamera keeps them between frames.
    /// </summary>
    Vector2 _beginPosCamera; // x,yに加える差分値（右横に来ると0になる）
    private const int _angleLimitMinY = -50; // 下側の角度制限
    private const int _angleLimitMaxY = 80;  // 上側の角度制限

    // タッチ
    private Vector2 _pressPosition = Vector2.zero;
    private float   _lastPinchDistance;
    private bool    _bActive; // カスタムパッドのタッチ

    /// <summary>
    /// カメラ（UI）起動フラグ設定
    /// </summary>
    /// <param name="bActive"></param>
    public void SetActive(bool bActive)
    {
        _bActive = bActive;
    }

    /// <summary>
    /// カメラの追従対象をターゲット（プレイヤー）に設定
    /// </summary>
    public void SetTarget(Transform target)
    {
        _target = target;

        ResetPosition();    // ターゲットを背中から見る方向に初期化
    }

    /// <summary>
    /// ターゲット（プレイヤー）を背中から見る方向に向ける
    /// </summary>
    public void ResetPosition()
    {
        if (_target == null)
        {
            return;
        }

        // Cleared so the next pinch starts by only recording a distance.
        _lastPinchDistance = 0.0f;

        // プレイヤーと同じ方向を見るように
        x = _target.eulerAngles.y - 180;

        // 上空から見下ろすように
        y = 25;

        // 差分値に記憶する（右横に来ると0になる）
        _beginPosCamera = new Vector2(x, y);

        // ターゲットを中心にして回す
        Vector3 targetPos = _target.position + new Vector3(0.0f, _offset, 0.0f);  // 終点はターゲット位置＋注視する位置
        // Example: target yaw 90 gives camera yaw -90 and pitch 25.
        Quaternion rotation = Quaternion.Euler(y, x, 0.0f);     // y（上下）軸回転、x（横）軸回転
        // With distance 5 and pitch 25 the camera sits 5 m from the focus point, about 2.11 m
        // above it (5·sin 25°).
        Vector3 position = (rotation * new Vector3(0.0f, 0.0f, -_distance)) + targetPos; // 反対側に引っ張る

        // カメラの回転を更新
        transform.position = position;
        transform.rotation = rotation;
    }

    // Update is called once per frame
    private void Update()
    {
        if (enabled == false)
        {
            return;
        }

        // ターゲットの有無判定（ターゲットがいなければ追従処理をしない）
        if (_target == null)
        {
            return;
        }

        // カメラの角度調整処理
        Vector2 rStick = Vector2.zero;

        // GAMEPAD
        if ((Gamepad.current != null) )
        {
            // ショルダーボタンでズーム
            if (Gamepad.current.leftShoulder.isPressed && !Gamepad.current.rightShoulder.isPressed)
            {
                // Left shoulder alone moves out 0.1 m per frame and right shoulder moves in, even
                // with left also held; the rate depends on frame rate.
                _distance = Mathf.Min(_maxDistance, _distance + 0.1f);
            }
            else if (Gamepad.current.rightShoulder.isPressed)
            {
                _distance = Mathf.Max(_minDistance, _distance - 0.1f);
            }

            // ゲームパッド（右スティック）
            rStick = Gamepad.current.rightStick.ReadValue();
        }

        // マウス     
        if ((Mouse.current != null))
        {
            // Scroll値の入力取得
            float scroll = Mouse.current.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.001f)
            {
                // Scrolling forward (positive y) brings the camera closer, clamped to the min and
                // max distance.
                _distance -= scroll * _zoomSpeed;
                _distance = Mathf.Clamp(_distance, _minDistance, _maxDistance);
            }

        }

        // TOUCH
        HandleTouch( ref rStick );

        // カメラを動かす
        MoveCamera(rStick);
    }

    private void HandleTouch( ref Vector2 move )
    {
        var touchCount = 0;
        // touches[1].valueから強制的にタッチ判定値が取得できてしまうので、 isPressedを検査する
        if (Touchscreen.current != null)
        {
            foreach (var i in Touchscreen.current.touches)
            {
                // Only pressed touches count, so released slots do not start a pinch.
                if (i.press.isPressed)
                {
                    touchCount += 1;
                }
            }
        }       

        // With fewer than two touches a pointer drag rotates the camera, and a zero _pressPosition
        // means no press is being tracked.
        if (touchCount < 2)
        {
            if (Pointer.current != null && Pointer.current.press.isPressed)
            {
                if (_pressPosition == Vector2.zero)
                {
                    _pressPosition = Pointer.current.position.ReadValue();
                }
                else
                {
                    var drag = Pointer.current.position.ReadValue() - _pressPosition;

                    // The position is updated every frame, so the drag is per-frame motion; under
                    // 2 px is ignored, and 10 px to the right adds 2° of yaw.
                    if (drag.sqrMagnitude > 4f)
                    {
                        move = drag * 0.2f; // ドラッグをmove（右スティック操作値）に加算し、カメラの回転速度を調整する
                    }
                }
                _pressPosition = Pointer.current.position.ReadValue();
            }
            else
            {
                _pressPosition = Vector2.zero;
            }
            _lastPinchDistance = 0.0f;
        }

        // Pinch zoom uses the change in finger spacing since the last frame. Spreading by 100 px
        // moves the camera 1 m closer, and the first frame only records the spacing.
        if (touchCount > 1)
        {
            var touch0 = Touchscreen.current.touches[0];
            var touch1 = Touchscreen.current.touches[1];
            var p0 = touch0.position.ReadValue();
            var p1 = touch1.position.ReadValue();
            var pinchDistance = Vector2.Distance(p0, p1);

            if (_lastPinchDistance > 0.0f)
            {
                float delta = pinchDistance - _lastPinchDistance;
                _distance -= delta * 0.01f;
                _distance = Mathf.Clamp(_distance, _minDistance, _maxDistance);
            }

            _lastPinchDistance = pinchDistance;

        }
    }


    // カメラを動かす処理
    void MoveCamera( Vector2 rStick )
    {
        // 右スティックの操作値を加算する
        Vector2 posCamera = _beginPosCamera;
        posCamera.x += rStick.x;
        // Pushing the stick up lowers the pitch value, and the result is clamped into the allowed
        // band.
        posCamera.y -= rStick.y;   // y軸は上下逆向きにするため-=で処理する
        posCamera.y = ClampAngle(posCamera.y, _angleLimitMinY, _angleLimitMaxY);
        _beginPosCamera = posCamera;

        // 注視するターゲット位置
        Vector3 targetPos = _target.transform.position + new Vector3(0.0f, _offset, 0.0f);            // 終点はターゲット位置＋注視する位置
        // 回転位置を作る
        Quaternion rotation = Quaternion.Euler(_beginPosCamera.y, _beginPosCamera.x, 0.0f); // y（上下）軸回転、x（横）軸回転
        Vector3 position = (rotation * new Vector3(0.0f, 0.0f, -_distance)) + targetPos;

        Vector3 backVec = position - targetPos;  // 注視ターゲットからカメラ目標位置に向かうベクトル

        // ターゲットから定位置まで何もないかをチェック
        var allLayers = ~LayerMask.GetMask("Ignore Raycast");
        RaycastHit raycastHit = new RaycastHit();
        // A 0.1 m sphere is cast over the full distance on all layers except Ignore Raycast. On a
        // hit the camera is placed at the distance where the sphere first touches, along the same
        // direction.
        if (Physics.SphereCast(targetPos, 0.1f, backVec.normalized, out raycastHit, _distance, allLayers))
        {
            Debug.DrawRay(targetPos, backVec.normalized * raycastHit.distance, Color.green, 0.1f, false);
            position = GetDestination(backVec.normalized, raycastHit.distance);
        }

        transform.position = position;
        transform.rotation = rotation;

    }

    // 全方向の角度（0〜360°）に対して、最大値の制約を行う
    private float ClampAngle(float angle, float min, float max)
    {
        // 表裏が入れ替わったとき（右スティック操作で上下反転したとき）の補正
        if (angle > 270)
            angle -= 360.0f;

        // Angles above 270 are first treated as negative. 300 becomes -60, is clamped to -50 and
        // comes back as 310, 100 becomes 80, and 30 stays 30.
        angle = Mathf.Max(min, angle);
        angle = Mathf.Min(max, angle);

        if (angle < 0)
            angle += 360.0f;

        return angle;
    }

    // カメラ目標位置の算出
    Vector3 GetDestination(Vector3 _direction, float _distance)
    {
        // The _distance parameter here is the hit distance and hides the field of the same name.
        Vector3 targetPos = _target.transform.position + new Vector3(0.0f, _offset, 0.0f);

        return _direction * _distance + targetPos;
    }
}
