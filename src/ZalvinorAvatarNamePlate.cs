/*
 * Draws a player's name as a UI Toolkit label that floats above the avatar's head. Start gets the
 * play screen's UIDocument through the UI controller, finds or creates a full-screen container
 * that ignores pointer input, and adds one label for this avatar to it. Each LateUpdate re-sizes
 * the label from the global UI font size and places it at the projected head position. It hides
 * the label when that point is behind the camera or another collider blocks the view of the head.
 * OnDestroy takes the label out of the container again, and SetPlayerName must run before Start
 * because the label text is copied only once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class ZalvinorAvatarNamePlate : MonoBehaviour
{
    public string _playerName = "---";

    private VisualElement _nameContainer;
    private Label _nameLabel;
    private UIDocument _uiDocument;

    public void SetPlayerName(string playerName)
    {
        _playerName = playerName;
        Debug.Log("名前: " + _playerName);
    }

    // Start is called before the first frame update
    void Start()
    {
        InitializeNameLabel();
    }

    /// <summary>
    /// プレイヤーネームラベルを初期化
    /// </summary>
    private void InitializeNameLabel()
    {
        // With no controller no label is created, so LateUpdate logs and returns early on every
        // frame.
        var controller = ZalvinorUI.getInstance().Controller();
        if (controller == null)
        {
            return;
        }
        var playUi = (ZalvinorUIViewPlay)controller.GetZalvinorUI("PlayUI");
        _uiDocument = playUi.gameObject.GetComponent<UIDocument>();

        if (_uiDocument == null)
        {
            Debug.LogError("シーン内に UIDocument が見つかりません。");
            return;
        }


        var root = _uiDocument.rootVisualElement;

        // ▼ 独立した描画用コンテナを作成
        _nameContainer = root.Q<VisualElement>("NameTagContainer");
        // The container is looked up by name, so the name plates share one container and only the
        // first one to initialise creates it.
        if (_nameContainer == null)
        {
            _nameContainer = new VisualElement
            {
                name = "NameTagContainer"
            };

            // 指定の設定通りに画面全体に広げつつマウス・タップ判定は無視
            _nameContainer.style.position = Position.Absolute;
            _nameContainer.style.left = 0;
            _nameContainer.style.top = 0;
            _nameContainer.style.right = 0;
            _nameContainer.style.bottom = 0;
            _nameContainer.pickingMode = PickingMode.Ignore;

            // UIDocument の root に追加してイベント干渉を防ぐ
            root.Add(_nameContainer);
        }

        // Each avatar gets its own label; only the container is shared.
        _nameLabel = new Label();
        _nameLabel.style.position = Position.Absolute;
        _nameLabel.pickingMode = PickingMode.Ignore;

        _nameLabel.text = _playerName;
        _nameLabel.style.color = Color.white;
        _nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        _nameLabel.style.fontSize = 12;
        _nameLabel.style.backgroundColor = new Color(0, 0, 0, 0.5f);
        _nameLabel.style.paddingLeft = 4;
        _nameLabel.style.paddingRight = 4;
        _nameLabel.style.paddingTop = 2;
        _nameLabel.style.paddingBottom = 2;
        _nameLabel.style.borderTopLeftRadius = 4;
        _nameLabel.style.borderTopRightRadius = 4;
        _nameLabel.style.borderBottomLeftRadius = 4;
        _nameLabel.style.borderBottomRightRadius = 4;
        // Shifting by -50% of the label's own width and height centres it on the left/top point
        // that LateUpdate writes, instead of hanging down and to the right of it.
        _nameLabel.style.translate = new StyleTranslate(
            new Translate(new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent))
        );

        // コンテナに追加
        _nameContainer.Add(_nameLabel);
    }

    private void LateUpdate()
    {
        if (_nameLabel == null || Camera.main == null)
        {
            Debug.Log("メインカメラやラベルが未生成");
            return;
        }

        // Re-read every frame so a change to the global font size applies at once; the label stays
        // three points smaller.
        _nameLabel.style.fontSize = ZalvinorUI.getInstance().GetFontSize() - 3;

        float dist = Vector3.Distance(Camera.main.transform.position, this.gameObject.transform.position);
        // The lift above the head grows with camera distance, and InverseLerp clamps to 0..1. At 5
        // m or less it is 0.3, at 17.5 m it is 0.9, and at 30 m or more it is 1.5.
        float dynOffset = Mathf.Lerp(0.3f, 1.5f, Mathf.InverseLerp(5f, 30f, dist));

        Vector3 headPos = ZalvinorUtil.GetHeadPosition(gameObject) + (gameObject.transform.up * dynOffset);
        Vector3 screenPos = Camera.main.WorldToScreenPoint(headPos);

        // A negative z means the point is behind the camera, where the projected x and y would
        // still land on screen as a mirrored position.
        if (screenPos.z < 0)
        {
            _nameLabel.style.display = DisplayStyle.None;
            return;
        }

        // ▼ Raycastによる遮蔽物チェック
        Vector3 rayOrigin = Camera.main.transform.position;
        // The ray aims at the head itself, not the raised label point, so only something between
        // camera and head hides the name.
        Vector3 rayDir = (ZalvinorUtil.GetHeadPosition(gameObject) - rayOrigin);
        float rayDist = rayDir.magnitude;

        bool isOccluded = false;
        if (rayDist > 0f)
        {
            // 障害物を全検出
            RaycastHit[] hits = Physics.RaycastAll(new Ray(rayOrigin, rayDir / rayDist), rayDist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so each hit is checked, and colliders on
            // this avatar or its children are skipped.
            foreach (RaycastHit hit in hits)
            {
                // アバター完全ルートに含まれていない場合、最初の障害物とみなし遮蔽判定
                if (!hit.transform.IsChildOf(this.transform) && hit.transform != this.transform)
                {
                    isOccluded = true;
                    break;
                }
            }
        }

        if (isOccluded)
        {
            _nameLabel.style.display = DisplayStyle.None;
            return;
        }

        // Reset to Flex on every visible frame because an earlier frame may have set None.
        _nameLabel.style.display = DisplayStyle.Flex;

        // ▼ RuntimePanelUtilsを使ってパネル座標に変換
        Vector2 panelPos = RuntimePanelUtils.CameraTransformWorldToPanel(_nameLabel.panel, headPos, Camera.main);
        // Panel coordinates come from the raised headPos and are in panel space with a top-left
        // origin, which is what style.left and style.top expect.
        _nameLabel.style.left = panelPos.x;
        _nameLabel.style.top = panelPos.y;
    }

    private void OnDestroy()
    {
        // Both stay null when initialisation returned early, so nothing is removed then; the
        // shared container itself is kept.
        if (_nameLabel != null && _nameContainer != null)
        {
            _nameContainer.Remove(_nameLabel);
        }
    }
}
