/*
 * Runs the in-play screen: it binds named UI Toolkit controls in the UIDocument to avatar actions,
 * lighting, camera, a three-state voice chat button and a fading chat log. Awake loads icon
 * textures into lists whose positions serve as state indices, and RelaseItem in OnInitialize
 * already reads _texturePut, so those loads must finish before OnInitialize runs. OnInitialize
 * caches the elements, builds the mic level meter, adds a VivoxVoiceManager and wires the
 * handlers. OnActiveUI joins voice and applies saved volumes before the mic button is enabled.
 * OnExitButtonClicked, also run from OnDisable, tears all of this down and switches to "TopUI".
 */
using System;
using UnityEngine;
using System.Threading.Tasks;
using UnityEngine.UIElements;
using GalriRo;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using UnityEngine.Rendering;

public class ZalvinorUIViewPlay : ZalvinorUIViewBase
{
    private VisualElement _root;
    private Button _viewButton;
    /// <summary>
    /// A Button that shows the room name and player count; clicking it opens the avatar list.
    /// </summary>
    private Button _layerNameLabel;
    private Button _sittingButton;
    private Button _drinkButton;
    private Button _putButton;
    private Button _lightButton;
    private Button _actButton;
    private VisualElement _actPanel;
    private Button _cfgButton;
    private readonly List<string> _skyLabels = new List<string>() { "暁", "昼", "曇", "茜", "夜" };
    private Button _sendButton;
    private Button _micButton;
    private VisualElement _micLevel;
    private TextField _messageField;
    private ScrollView _messageLog;
    private VivoxVoiceManager _vivoxManager;
    /// <summary>
    /// Advanced by mic button clicks through ChatOFF, Chat3DIn and Chat2DIn, and reset to ChatOFF
    /// on exit.
    /// </summary>
    private VivoxVoiceManager.ChatState _voiceChatState;
    /// <summary>
    /// Ranges over 0 to 2 and is used both as the index into _textureLight and as the value passed
    /// to Light().
    /// </summary>
    private int _lightMode = 0;
    /// <summary>
    /// Seconds from creation until a chat message is removed; MessageKeeptime is how long it stays
    /// fully opaque before fading.
    /// </summary>
    private const float MessageLifetime = 90f;
    private const float MessageKeeptime = 10f;
    private const int MessageMaxCount = 20;

    /// <summary>
    /// Each list is indexed by a UI state, so the order of the Add calls in Awake fixes what each
    /// index means.
    /// </summary>
    private List<Texture2D> _textureLight = new List<Texture2D>();
    private List<Texture2D> _textureCam = new List<Texture2D>();
    private List<Texture2D> _textureMic = new List<Texture2D>();
    private List<Texture2D> _texturePut = new List<Texture2D>();
    private List<Texture2D> _textureSit = new List<Texture2D>();
    private List<Texture2D> _textureDrink = new List<Texture2D>();

    /// <summary>
    /// _micEnergy is the smoothed level drawn each frame, and _targetMicEnergy is the latest
    /// normalized reading it moves toward.
    /// </summary>
    private float _micEnergy = 0;
    private float _targetMicEnergy = 0;
    /// <summary>
    /// Raw energy at or above this value fills the meter; for example, 0.4 maps to 0.5.
    /// </summary>
    private const float MicEnergyMax = 0.8f;

    /// <summary>
    /// Pairs a chat row element with the real time it was created, which drives its fade and
    /// removal.
    /// </summary>
    private class ChatMessage
    {
        public VisualElement Element { get; }
        public float CreatedTime { get; }

        public ChatMessage(VisualElement element)
        {
            Element = element;
            CreatedTime = Time.realtimeSinceStartup;
        }

        public void UpdateAlpha()
        {
            float age = Time.realtimeSinceStartup - CreatedTime;
            // Opacity stays at 1 for the first 10 s, then falls linearly to 0 at 90 s; at age 50
            // it is 1 - 40/80 = 0.5.
            Element.style.opacity = Mathf.Clamp01(1.0f - (age - MessageKeeptime) / (MessageLifetime - MessageKeeptime));
        }
    }
    /// <summary>
    /// Kept oldest first in the same order as the _messageLog children, because both removal loops
    /// take index 0 as the oldest row.
    /// </summary>
    private readonly List<ChatMessage> _messages = new List<ChatMessage>();

    /// <summary>
    /// The current font size also sets button, icon and label sizes; command input limits it to 8
    /// through 50.
    /// </summary>
    private float _fontSize = 18;

    // --- ライフサイクル ---
    private void Awake()
    {
        try
        {
            // Indices 0, 1 and 2 match the _lightMode values 0, 1 and 2.
            _textureLight.Add(Resources.Load<Texture2D>("icon/icon_light_off"));
            _textureLight.Add(Resources.Load<Texture2D>("icon/icon_light_warm"));
            _textureLight.Add(Resources.Load<Texture2D>("icon/icon_light_white"));

            // Index 0 means muted, 1 means the Chat3DIn state and 2 means the Chat2DIn state.
            _textureMic.Add(Resources.Load<Texture2D>("icon/icon_mic_off"));
            _textureMic.Add(Resources.Load<Texture2D>("icon/icon_mic_near"));
            _textureMic.Add(Resources.Load<Texture2D>("icon/icon_mic_world"));

            // Index 1 is shown when ChangeCamera reports true, and index 0 when it reports false.
            _textureCam.Add(Resources.Load<Texture2D>("icon/icon_cam_fps"));
            _textureCam.Add(Resources.Load<Texture2D>("icon/icon_cam_tps"));

            _texturePut.Add(Resources.Load<Texture2D>("icon/icon_release")); // 0:release
            _texturePut.Add(Resources.Load<Texture2D>("icon/icon_release_dis")); // 1:disabled

            _textureSit.Add(Resources.Load<Texture2D>("icon/icon_sit")); // 0
            _textureSit.Add(Resources.Load<Texture2D>("icon/icon_sit_dis")); // 1

            _textureDrink.Add(Resources.Load<Texture2D>("icon/icon_drink")); // 0
            _textureDrink.Add(Resources.Load<Texture2D>("icon/icon_drink_dis")); // 1
        }
        catch (Exception ex)
        {
            Debug.Log(ex.Message);
        }
    }

    protected override void OnInitialize()
    {
        // The UIDocument has to sit on this same GameObject, and the queried names have to match
        // the element names in its tree.
        var ui = gameObject.GetComponent<UIDocument>();
        _root = ui.rootVisualElement;
        _layerNameLabel = _root.Q<Button>("LayerName");
        _viewButton = _root.Q<Button>("ViewButton");
        _sittingButton = _root.Q<Button>("SittingButton");
        _drinkButton = _root.Q<Button>("DrinkButton");
        _putButton = _root.Q<Button>("PutButton");
        _lightButton = _root.Q<Button>("LightButton");
        _cfgButton = _root.Q<Button>("CfgButton");
        _actButton = _root.Q<Button>("ActionButton");
        _actPanel = _root.Q<VisualElement>("ActionPanel");
        _sendButton = _root.Q<Button>("SendButton");
        _micButton = _root.Q<Button>("MicButton");
        _messageField = _root.Q<TextField>("MessageField");
        _messageField.AddToClassList("custom-textfield");
        _messageLog = _root.Q<ScrollView>("MessageLog");
        // Runs every 1000 ms, so message opacity changes in one-second steps rather than smoothly.
        _messageLog.schedule.Execute(RemoveExpiredMessages).Every(1000);

        // The put button starts disabled and shows its disabled icon until RelaseItem(true) is
        // called.
        RelaseItem(false);
        // With the default size of 18, each square button becomes 52 px wide.
        RcalcLayout(_fontSize);
        // Builds the meter as a mask element inside the mic button with the level bar inside the
        // mask; OnUpdate moves the bar vertically.
        var background = new VisualElement();
        background.name = "MicLevelMask";
        background.AddToClassList("MicLevelMask");
        _micLevel = new VisualElement();
        _micLevel.name = "MicLevel";
        _micLevel.AddToClassList("MicLevel");
        _micButton.Add(background);
        background.Add(_micLevel);
        // The mic stays disabled until OnActiveUI has joined the voice channel.
        _micButton.SetEnabled(false);
        // The manager is added at runtime, and OnDestroy removes this subscription.
        _vivoxManager = gameObject.AddComponent<VivoxVoiceManager>();
        _vivoxManager.OnSelfAudioEnergyChanged += OnAudioEnergyChanged;

        _viewButton.clicked += OnViewButtonClicked;
        _sittingButton.clicked += OnSittingButtonClicked;
        _drinkButton.clicked += OnDrinkButtonClicked;
        _lightButton.clicked += () =>
        {
            // Cycles 0, 1, 2, then back to 0.
            _lightMode = _lightMode < 2 ? _lightMode + 1 : 0;
            _lightButton.style.backgroundImage = new StyleBackground(_textureLight[_lightMode]);
            ZalvinorAvatarsManager.getInstance().Light(_lightMode);
        };
        _putButton.clicked += () =>
        {
            // Requires a local player object that carries a ZalvinorAvatarLocal component.
            var localAvatar = ZalvinorAvatarsManager.getInstance().GetLocalPlayer().GetComponent<ZalvinorAvatarLocal>();
            localAvatar.ThrowAwayItem();
            RelaseItem(false);
        };
        _cfgButton.clicked += async () => 
        {
            // The menu is given the voice manager, and the full exit sequence runs only when the
            // result reports isExit.
            var result = await _controller.MenuAsync(_vivoxManager); 
            if (result.isExit)
            {
                OnExitButtonClicked();
            }
        }; 

        _layerNameLabel.clicked += async () => 
        {
            // A second, empty handler is also attached to this button later in this method.
            await _controller.AvatarListAsync(); 
        };  

        _actPanel.visible = false;
        _actButton.clicked += () => _actPanel.visible = !_actPanel.visible;

        _micButton.clicked += async () =>
        {
            // Each click moves one step around the cycle, for example from ChatOFF to Chat3DIn,
            // which unmutes and passes true to SetAudioMode; the Chat2DIn state passes false
            // instead.
            switch (_voiceChatState)
            {
                case VivoxVoiceManager.ChatState.ChatOFF:
                    _voiceChatState = VivoxVoiceManager.ChatState.Chat3DIn;
                    _vivoxManager.SetMicMute(false);
                    _micButton.style.backgroundImage = new StyleBackground(_textureMic[1]);
                    Debug.Log("3D");
                    _vivoxManager.SetAudioMode(true);
                    break;
                case VivoxVoiceManager.ChatState.Chat3DIn:
                    _voiceChatState = VivoxVoiceManager.ChatState.Chat2DIn;
                    _vivoxManager.SetMicMute(false);
                    _micButton.style.backgroundImage = new StyleBackground(_textureMic[2]);
                    Debug.Log("World");
                    _vivoxManager.SetAudioMode(false);
                    break;
                case VivoxVoiceManager.ChatState.Chat2DIn:
                    _voiceChatState = VivoxVoiceManager.ChatState.ChatOFF;
                    _vivoxManager.SetMicMute(true);
                    _micButton.style.backgroundImage = new StyleBackground(_textureMic[0]);
                    Debug.Log("Muted.");
                    
                    break;
            }

        };
        _layerNameLabel.clicked += () => { };  // reserved.
        _sendButton.clicked += () =>
        {
            // Whitespace-only input is ignored and left in the field.
            if (_messageField.value.Trim().Length == 0) { return; }
            // A recognized "cmd> " line is handled locally and never sent as chat.
            if (Command(_messageField.value) == false)
            {
                ZalvinorAvatarsManager.getInstance().SendMessage(_messageField.value);
            }
            _messageField.value = "";
            _messageField.Focus();
        };

        // shift + enter で送信（TrickleDown 段階で先に拾う）
        _messageField.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Only Shift+Enter sends; a plain Enter goes on to the field's default handling.
            // Registering in TrickleDown lets this handler see the key before the field does.
            if ((evt.keyCode == KeyCode.Return) && evt.shiftKey)
            {
                if (_messageField.value.Trim().Length == 0) { return; }
                if (Command(_messageField.value) == false)
                {
                    ZalvinorAvatarsManager.getInstance().SendMessage(_messageField.value);
                }
                _messageField.value = "";
                evt.StopPropagation(); // 既定の改行処理を止める
                _messageField.focusController.IgnoreEvent(evt); // 既定の処理をブロック
                // Focus is scheduled instead of set at once, so it is applied after the current
                // event has been handled.
                _messageField.schedule.Execute(() => _messageField.Focus());
            }
        }, TrickleDown.TrickleDown);


    }

    public void SetPlayerCount(int count)
    {
        // For room "A" with 3 players, this shows "位相名：A / 3人".
        _layerNameLabel.text = "位相名：" + ZalvinorAvatarsManager.getInstance().GetRoomName() + " / " + count.ToString() + "人";
    }

    /// <summary>
    /// Sets the global font size, shrinks the room label by 2 and makes every button a square of
    /// side 2 × fontSize + 16, for example 52 at 18 or 116 at 50.
    /// </summary>
    private void RcalcLayout(float fontSize )
    {
        ZalvinorUI.getInstance().SetFontSize(fontSize);
        _layerNameLabel.style.fontSize = fontSize - 2;
        _fontSize = fontSize;
        _messageField.style.fontSize = fontSize;

        float width = fontSize * 2 + 16;
        _viewButton.style.width = _viewButton.style.height = width;
        _sendButton.style.width = _sendButton.style.height = width;
        _micButton.style.width = _micButton.style.height = width;
        _actButton.style.width = _actButton.style.height = width;
        _cfgButton.style.width = _cfgButton.style.height = width;
        _lightButton.style.width= _lightButton.style.height = width;
        _drinkButton.style.width = _drinkButton.style.height = width;
        _sittingButton.style.width = _sittingButton.style.height = width;
        _putButton.style.width = _putButton.style.height = width;
    }

    /// <summary>
    /// Matches prefixes without regard to case but reads the number from the original text that
    /// follows the prefix. Any matched command returns true even when the number fails to parse, so
    /// "cmd&gt; set flamesize abc" is swallowed. "cmd&gt; set flamesize 2" is clamped to 0.5,
    /// applied locally with OnStoke and broadcast with SendStoke.
    /// </summary>
    private bool Command(string msg)
    {
        if (msg.ToLower().StartsWith("cmd> set flamesize "))
        {
            float answer;
            var temp = msg.Substring("cmd> set flamesize ".Length);
            if (float.TryParse(temp, out answer))
            {
                answer = Math.Clamp(answer, 0, 0.5f);
                ZalvinorAvatarsManager.getInstance().OnStoke(answer);
                ZalvinorAvatarsManager.getInstance().SendStoke(answer);
            }
            return true;
        }
        if (msg.ToLower().StartsWith("cmd> set fontsize "))
        {
            float answer;
            var temp = msg.Substring("cmd> set fontsize ".Length);
            if (float.TryParse(temp, out answer))
            {
                RcalcLayout(Math.Clamp(answer, 8, 50));
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Takes a screen position with a bottom-left origin and flips it to top-left; for example, y =
    /// 1000 on a 1080-high screen becomes 80. The method reports true when a dropdown is open, the
    /// message field has focus, or the pick lands on a listed control.
    /// </summary>
    public override bool IsHitMenu(Vector2 posiiton)
    {
        // 画面座標（スクリーン）→ UI座標（左上原点）に変換
        Vector2 uiPos = new Vector2(posiiton.x, Screen.height - posiiton.y);

        var panel = _root.panel;
        // A view that is not attached to a panel never claims the point.
        if (panel == null) return false;

        // ドロップダウンが開いていれば常にUI優先
        if (panel.visualTree.Q(null, "unity-base-dropdown__container-outer") != null)
        {
            return true;
        }

        // テキストフィールドがフォーカスされてUIにいる間もUI優先
        if (_messageField != null)
        {
            if (_messageField.panel?.focusController.focusedElement == _messageField)
            {
                return true ;
            }
        }

        // スクリーン → パネルローカル座標へ正しく変換
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, uiPos);

        // 当たり判定
        var hit = panel.Pick(panelPos);
        // Walks up through parents so that hitting a child element, such as the meter inside the
        // mic button, counts as hitting its control.
        while (hit != null)
        {
            if (hit == _viewButton ||
                hit == _sittingButton ||
                hit == _drinkButton || 
                hit == _putButton || 
                hit == _lightButton || 
                hit == _sendButton || 
                hit == _micButton || 
                hit == _cfgButton || 
                hit == _actButton || 
                hit == _layerNameLabel || 
                hit == _messageField)
            {
                return true;
            }

            hit = hit.parent;
        }

        return false;
    }

    /// <summary>
    /// While the message field has focus, places the IME cursor at the field's left edge and a
    /// fixed height of Screen.height - 200.
    /// </summary>
    private void LateUpdate()
    {
        if ((Keyboard.current != null) && (_messageField != null))
        {
            if (_messageField.panel?.focusController.focusedElement == _messageField)
            {
                var rect = _messageField.worldBound; // AbsoluteRect
                float x = rect.xMin;
                float y = Screen.height - 200;
                var xy = new Vector2(x, y);
                Keyboard.current.SetIMECursorPosition(xy);
            }
        }
    }
    /// <summary>
    /// Refreshes every opacity, then removes messages from the front while the oldest has reached
    /// 90 s; it stops at the first younger message because the list is kept in creation order.
    /// </summary>
    private void RemoveExpiredMessages()
    {
        float now = Time.realtimeSinceStartup;

        foreach (var msg in _messages)
        {
            msg.UpdateAlpha();
        }

        while (_messages.Count > 0 && (now - _messages[0].CreatedTime) >= MessageLifetime)
        {
            var first = _messages[0];
            _messages.RemoveAt(0);
            _messageLog.Remove(first.Element);
        }
    }

    public void OnAudioEnergyChanged(double audioEnergy)
    {
        // Scales raw energy by MicEnergyMax and clamps it to 0 through 1, so 1.0 also yields 1.
        _targetMicEnergy = Mathf.Clamp01((float)audioEnergy / MicEnergyMax);
        Debug.Log($"Mic Energy: {_targetMicEnergy}");
    }

    protected override void OnUpdate()
    {
        // Rises at 3 units per second and falls at 1, so a full rise takes about 0.33 s and a full
        // fall about 1 s. The bar is shifted down by the unfilled fraction, so an energy of 0.25
        // gives a 75% offset.
        float speed = (_targetMicEnergy > _micEnergy) ? (3.0f) : (1.0f); // 増加しているときは早く、減少しているときは遅く。
        _micEnergy = Mathf.MoveTowards(_micEnergy, _targetMicEnergy, speed * Time.deltaTime);
        _micLevel.style.translate = new Translate(0f, Length.Percent((1.0f - _micEnergy) * 100.0f), 0);
    }

    private void OnEnable() { }
    /// <summary>
    /// Disabling the component runs the whole exit sequence: it leaves voice, disconnects and
    /// returns to "TopUI".
    /// </summary>
    private void OnDisable() { OnExitButtonClicked(); }
    private void OnDestroy()
    {
        _vivoxManager.OnSelfAudioEnergyChanged -= OnAudioEnergyChanged;
    }
    // --- View/UnView の制御（トグルさせない） ---
    protected override async Task OnActiveUI()
    {
        // 念のためここでもサイズ再計算（OnInitializeでも呼んでるが、再アクティブ時の更新用）
        RcalcLayout(_fontSize);

        Debug.Log("vivox start.");
        // The voice client starts before the channel is joined; volumes are applied afterward and
        // the mic begins muted.
        await _vivoxManager.StartVoiceChatAsync();
        await _vivoxManager.JoinVoiceChat();
        Debug.Log("vivox joined.");
        // Each mixer parameter uses its own dB bounds, and both River and Env read the VolumeEnv
        // setting.
        ZalvinorUI.getInstance().SetAudioVolume("ExposedParam_Master", ZalvinorUtil.GetGainDb(-10, 20, ZalvinorUtilSetting.getInstance().Settings.VolumeMaster));
        ZalvinorUI.getInstance().SetAudioVolume("ExposedParam_River",  ZalvinorUtil.GetGainDb(-70, -15, ZalvinorUtilSetting.getInstance().Settings.VolumeEnv));
        ZalvinorUI.getInstance().SetAudioVolume("ExposedParam_Env",    ZalvinorUtil.GetGainDb(-70, 0, ZalvinorUtilSetting.getInstance().Settings.VolumeEnv));
        _vivoxManager.SetMicVolume(ZalvinorUtilSetting.getInstance().Settings.VolumeMic);
        _vivoxManager.SetChatVolume(ZalvinorUtilSetting.getInstance().Settings.VolumeChat);
        _vivoxManager.SetMicMute(true);
        _micButton.SetEnabled(true);
    }

    /// <summary>
    /// Returns the put button's own enabled flag, which RelaseItem last set.
    /// </summary>
    public bool IsEnableReleseItem()
    {
        return _putButton.enabledSelf;
    }

    /// <summary>
    /// True shows icon 0 and enables the button, false shows icon 1 and disables it; GrandSitable
    /// and Drinkable follow the same pattern.
    /// </summary>
    public void RelaseItem(bool enable)
    {
        _putButton.style.backgroundImage = new StyleBackground(_texturePut[enable ? 0 : 1]);
        _putButton.SetEnabled(enable);
    }

    public void GrandSitable(bool enable)
    {
        _sittingButton.style.backgroundImage = new StyleBackground(_textureSit[enable ? 0 : 1]);
        _sittingButton.SetEnabled(enable);
    }

    public void Drinkable(bool enable)
    {
        _drinkButton.style.backgroundImage = new StyleBackground(_textureDrink[enable ? 0 : 1]);
        _drinkButton.SetEnabled(enable);
    }

    public async void OnExitButtonClicked()
    {
        // Resets the mic UI and mutes it first, then leaves the channel before stopping the
        // client, then disconnects and removes the local player.
        _micButton.style.backgroundImage = new StyleBackground(_textureMic[0]);
        _micButton.SetEnabled(false);
        _voiceChatState = VivoxVoiceManager.ChatState.ChatOFF;
        _vivoxManager.SetMicMute(true);
        await _vivoxManager.LeaveVoiceChat();
        await _vivoxManager.StopVoiceChatAsync();
        Debug.Log("vivox leaved.");

        var avatarsManager = ZalvinorAvatarsManager.getInstance();
        avatarsManager.DisconnectServer();
        avatarsManager.RemoveLocalPlayer();

        // Both collections are cleared together so _messages stays aligned with the log's
        // children.
        _messageLog.Clear();
        _messages.Clear();

        await ChangeUI("TopUI");
    }
    private void OnViewButtonClicked()
    {
        // The value ChangeCamera returns selects the icon: true shows index 1 and false shows
        // index 0.
        bool toggle = _controller.ChangeCamera(ZalvinorUIController.ChangeCam.Toggle);
        _viewButton.style.backgroundImage = new StyleBackground(_textureCam[toggle ? 1 : 0]);
    }
    private void OnSittingButtonClicked()
    {
        ZalvinorAvatarsManager.getInstance().SetAction(ZalvinorAnimController.ActionDef.GROUND_SIT);
    }

    private void OnDrinkButtonClicked()
    {
        // Sets Drinking on the local player's Animator state before the DRINK action is requested.
        var animState = ZalvinorStateManager.getInstance(ZalvinorAvatarsManager.getInstance().GetLocalPlayer().GetComponent<Animator>());
        animState.Drinking = true;

        ZalvinorAvatarsManager.getInstance().SetAction(ZalvinorAnimController.ActionDef.DRINK);
    }
    /// <summary>
    /// Builds one chat row from the icon and a column holding the name and the wrapped message, and
    /// ignores a sender with no IZalvinorAvatarBase. Local names are cyan and others yellow; at
    /// size 18 the icon is 46 px square.
    /// </summary>
    public void OnRecieveMessage(GameObject sender, string message)
    {
        var avatar = sender.GetComponent<IZalvinorAvatarBase>();
        if (avatar == null) { return; }
        var playerName = avatar.GetPlayerName();
        var color = avatar.IsLocalPlayer() ? Color.cyan : Color.yellow;
        var icon = avatar.GetAvatarImage();

        var container = new VisualElement();
        container.style.flexDirection = FlexDirection.Row;

        var imageElement = new VisualElement();
        imageElement.style.width = imageElement.style.height = _fontSize * 2 + 10;
        imageElement.style.backgroundImage = new StyleBackground(icon);
        imageElement.style.borderBottomLeftRadius = imageElement.style.borderBottomRightRadius
        = imageElement.style.borderTopLeftRadius = imageElement.style.borderTopRightRadius = 5.0f;

        container.Add(imageElement);

        var textContainer = new VisualElement();
        textContainer.style.flexGrow = 1;
        textContainer.style.minWidth = 0;

        var nameLabel = new Label(playerName);
        nameLabel.AddToClassList("player-name");
        nameLabel.style.color = color;
        nameLabel.style.fontSize = _fontSize;
        nameLabel.style.width = StyleKeyword.Auto;              // ShrinkWrap相当
        nameLabel.style.alignSelf = Align.FlexStart;
        nameLabel.style.backgroundColor = new Color(0, 0, 0, 0.5f);

        textContainer.Add(nameLabel);

        var msgLabel = new Label(message);
        msgLabel.AddToClassList("message-text");
        msgLabel.style.color = Color.white;               
        msgLabel.style.fontSize = _fontSize;
        msgLabel.style.whiteSpace = WhiteSpace.Normal;           // デフォルトは Normal の場合もある
        msgLabel.style.width = StyleKeyword.Auto;
        msgLabel.style.alignSelf = Align.FlexStart;
        msgLabel.style.backgroundColor = new Color(0, 0, 0, 0.5f);

        textContainer.Add(msgLabel);
        container.Add(textContainer);
        nameLabel.style.marginBottom = 0;
        nameLabel.style.marginTop = 2;
        nameLabel.style.paddingBottom = 0;
        nameLabel.style.paddingTop = 1;
        msgLabel.style.marginBottom = 1;
        msgLabel.style.marginTop = 0;
        msgLabel.style.paddingBottom = 1;
        msgLabel.style.paddingTop = 0;
        _messageLog.Add(container);
        _messages.Add(new ChatMessage(container));

        // Trims the oldest rows once the log holds more than 20, which relies on the log's
        // children being exactly the tracked messages.
        while (_messageLog.childCount > MessageMaxCount)
        {
            var first = _messages[0];
            _messages.RemoveAt(0);
            _messageLog.Remove(first.Element);
        }

        // The scroll is deferred through the scheduler, so it runs after this call has returned.
        _messageLog.schedule.Execute(() => { _messageLog.ScrollTo(container); });
    }
}
