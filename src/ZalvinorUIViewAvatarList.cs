/*
 * Popup listing the avatars in the current room. OnInitialize caches the elements and wires the
 * close button to complete the task from WaitPopupButtonClickedAsync with isExit false. OnActiveUI
 * rebuilds the header and all rows each time the popup is shown, so the list reflects the avatars
 * present at that moment. While the popup is visible it claims every screen position as UI, which
 * makes the controller's IsHitMenu return true.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public class ZalvinorUIViewAvatarList : ZalvinorUIViewBase
{
    public class PopupResult
    {
        public bool isExit;
    }

    private TaskCompletionSource<PopupResult> _tcs;
    private VisualElement _root;
    private Label _layerNameLabel;
    private ScrollView _avatarListScrollView;
    private Button _cloaseButton;

    /// <summary>
    /// Creates a new pending task per call; a close click before this call finds no task and is
    /// ignored.
    /// </summary>
    public Task<PopupResult> WaitPopupButtonClickedAsync()
    {
        _tcs = new TaskCompletionSource<PopupResult>();
        return _tcs.Task;
    }

    private void OnEnable()
    {
    }

    private void OnDisable()
    {
        
    }

    /// <summary>
    /// Clears and rebuilds the scroll view. The header shows the room name and count, e.g. "位相名：" +
    /// room + " / 3人" for three entries. Null or destroyed entries are skipped but still counted.
    /// </summary>
    protected override async Task OnActiveUI()
    {
        string roomName = GalriRo.ZalvinorAvatarsManager.getInstance().GetRoomName();
        GalriRo.ZalvinorAvatarsManager.getInstance().GetAvatarList(out List<GameObject> avatarList);
        int nAvatar = avatarList != null ? avatarList.Count : 0;
        _layerNameLabel.text = "位相名：" + roomName + " / " + nAvatar.ToString() + "人";

        // 表示内容をクリア
        _avatarListScrollView.Clear();

        foreach (GameObject obj in avatarList) {
            if (obj == null) {
                continue;
            }
            var avatar = obj.GetComponent<IZalvinorAvatarBase>();
            Texture2D image = avatar.GetAvatarImage();
            string playerName = avatar.GetPlayerName();

            float fontSize = ZalvinorUI.getInstance().GetFontSize();
            VisualElement visualImageElement = new VisualElement();
            visualImageElement.style.flexDirection = FlexDirection.Row;
            visualImageElement.style.borderBottomWidth = 1;
            visualImageElement.style.marginTop = 2;
            visualImageElement.style.marginBottom = 2;
            // アイコン
            VisualElement visualIconElement = new VisualElement();
            // Square icon sized from the UI font size: a font size of 20 gives 2 × 20 + 10 = 50 px
            // on each side.
            visualIconElement.style.width = visualIconElement.style.height = fontSize * 2 + 10;
            visualIconElement.style.backgroundImage = new StyleBackground(image);
            visualIconElement.style.borderTopLeftRadius = visualIconElement.style.borderTopRightRadius = visualIconElement.style.borderBottomLeftRadius = visualIconElement.style.borderBottomRightRadius = 5;
            visualImageElement.Add(visualIconElement);

            // Label プレイヤー名
            var playerNameLabel = new Label(playerName);
            playerNameLabel.AddToClassList("player-name");
            playerNameLabel.style.color = Color.black;
            playerNameLabel.style.fontSize = fontSize;
            playerNameLabel.style.width = StyleKeyword.Auto;
            playerNameLabel.style.alignSelf = Align.FlexStart;
            playerNameLabel.style.marginLeft = 4;
            visualImageElement.Add(playerNameLabel);

            _avatarListScrollView.Add(visualImageElement);
        }
    }

    protected override void OnInitialize()
    {
        UIDocument uiDoc = GetComponent<UIDocument>();
        _root   = uiDoc.rootVisualElement;
        _layerNameLabel  = _root.Q<Label>("LayerNameLabel");
        _avatarListScrollView = _root.Q<ScrollView>("AvatarListScrollView");
        _cloaseButton = _root.Q<Button>("CloseButton");
        // 閉じるボタン
        _cloaseButton.clicked += () => {
            // ポップアップを閉じる
            PopupResult ret = new PopupResult();
            ret.isExit = false;
            _tcs?.TrySetResult(ret);
        };
    }

    /// <summary>
    /// Always true, so input under an open popup is treated as hitting UI.
    /// </summary>
    public override bool IsHitMenu(Vector2 posiiton)
    {
        // ポップアップ表示中は常にUIの上として扱う
        return true;
    }
}
