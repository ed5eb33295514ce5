/*
 * Runs the in-game menu: quality and sky dropdowns, four volume sliders that are written to
 * settings, and exit and close buttons. A caller gets a task from WaitMenuButtonClickedAsync and
 * awaits it; the buttons complete that task with a MenuResult that says whether exit was chosen.
 * OnInitialize wires the controls and loads slider values from settings, while OnActiveUI syncs
 * the dropdowns to the current quality and the controller's sky state each time the menu is shown.
 * Choosing night asks for confirmation and afterwards locks the sky dropdown.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public class ZalvinorUIViewMenu : ZalvinorUIViewBase
{
    /// <summary>
    /// Label order sets the indices used in OnActiveUI and OnQuarityChanged: 0 is high, 1 is low.
    /// </summary>
    readonly List<string> QuarityLabels = new List<string> { "高", "低"};
    /// <summary>
    /// Five labels in index order dawn, noon, cloudy, dusk, night, matching both sky-state
    /// switches.
    /// </summary>
    readonly List<string> SkyStateLabels = new List<string> { "暁", "昼", "曇", "茜","夜"};

    VisualElement _root;
    DropdownField _quaritySelct;
    DropdownField _skyStateSelct;
    Slider _speakerVolumeSlider;
    Slider _micVolumeSlider;
    Slider _soundVolumeSlider;
    Slider _chatVolumeSlider;
    Button _exitButton;
    Button _cloaseButton;
    /// <summary>
    /// Set through SetVivoxManager; the mic and chat slider callbacks call it, so it has to be set
    /// before those sliders move.
    /// </summary>
    VivoxVoiceManager _vivoxVoiceManage;
    
    TaskCompletionSource<MenuResult> _tcs;

    public void SetVivoxManager(VivoxVoiceManager vivoxVoiceManager)
    {
        _vivoxVoiceManage = vivoxVoiceManager;
    }
    /// <summary>
    /// Each call replaces the source with a new one, so a button click completes only the latest
    /// task; TrySetResult ignores clicks after the first.
    /// </summary>
    public Task<MenuResult> WaitMenuButtonClickedAsync()
    {
        _tcs = new TaskCompletionSource<MenuResult>();
        return _tcs.Task;
    }

    void OnEnable()
    {
        
    }

    void OnDisable()
    {
        if (_quaritySelct != null)
        {
            _quaritySelct.UnregisterValueChangedCallback(OnQuarityChanged);
        }
        if (_skyStateSelct != null)
        {
            _skyStateSelct.UnregisterValueChangedCallback(OnSkyStateChanged);
        }
    }

    protected override async Task OnActiveUI()
    {
        var nowQuarity = ZalvinorUtilQuarity.GetCurrentQuarity();
        switch (nowQuarity)
        {
            case ZalvinorUtilQuarity.Quarity.High:   _quaritySelct.index = 0; break;
            case ZalvinorUtilQuarity.Quarity.Low:    _quaritySelct.index = 1; break;
            // Any other quality value leaves the current selection unchanged.
            default:                            break;
        }
        // Assigning an index that differs from the current one raises the value-changed callback,
        // so syncing can run OnSkyStateChanged, which applies the same state again or, for night,
        // disables the dropdown.
        switch (_controller._skyState)
        {
            case ZalvinorUIController.SkyState.Dawn:     _skyStateSelct.index = 0; break;
            case ZalvinorUIController.SkyState.Noon:     _skyStateSelct.index = 1; break;
            case ZalvinorUIController.SkyState.Cloudy:   _skyStateSelct.index = 2; break;
            case ZalvinorUIController.SkyState.Dusk:     _skyStateSelct.index = 3; break;
            case ZalvinorUIController.SkyState.Night:    _skyStateSelct.index = 4; break;
        }
    }

    protected override void OnInitialize()
    {
        var doc = GetComponent<UIDocument>();
        _root = doc.rootVisualElement;
        _quaritySelct = _root.Q<DropdownField>("QuaritySelect");
        _skyStateSelct = _root.Q<DropdownField>("SkyStateSelect");
        _speakerVolumeSlider = _root.Q<Slider>("SpeakerVolumeSlider");
        _micVolumeSlider = _root.Q<Slider>("MicVolumeSlider");
        _soundVolumeSlider = _root.Q<Slider>("SoundVolumeSlider");
        _chatVolumeSlider = _root.Q<Slider>("ChatVolumeSlider");
        _exitButton = _root.Q<Button>("ExitButton");
        _cloaseButton = _root.Q<Button>("CloseButton");

        // Slider values are loaded before the callbacks are registered, so loading settings does
        // not apply volumes or write settings back.
        _speakerVolumeSlider.value = ZalvinorUtilSetting.getInstance().Settings.VolumeMaster;
        _soundVolumeSlider.value = ZalvinorUtilSetting.getInstance().Settings.VolumeEnv;
        _micVolumeSlider.value = ZalvinorUtilSetting.getInstance().Settings.VolumeMic;
        _chatVolumeSlider.value = ZalvinorUtilSetting.getInstance().Settings.VolumeChat;

        //品質
        _quaritySelct.choices = QuarityLabels;
        _quaritySelct.RegisterValueChangedCallback(OnQuarityChanged);

        //空模様
        _skyStateSelct.choices = SkyStateLabels;
        _skyStateSelct.RegisterValueChangedCallback(OnSkyStateChanged);

        _speakerVolumeSlider.RegisterValueChangedCallback(evt =>
        {
            // The slider value is turned into a gain by GetGainDb with bounds -10 and 20, sent to
            // the master parameter and then saved.
            ZalvinorUI.getInstance().SetAudioVolume("ExposedParam_Master", ZalvinorUtil.GetGainDb(-10.0f, 20.0f, evt.newValue));
            ZalvinorUtilSetting.getInstance().Settings.VolumeMaster = evt.newValue;
        });
        _micVolumeSlider.RegisterValueChangedCallback(evt =>
        {
            _vivoxVoiceManage.SetMicVolume(evt.newValue);
            ZalvinorUtilSetting.getInstance().Settings.VolumeMic = evt.newValue;
        });
        _soundVolumeSlider.RegisterValueChangedCallback(evt =>
        {
            // One slider drives two parameters with different ranges: the river from -70 to -15
            // and the environment from -70 to 0.
            ZalvinorUI.getInstance().SetAudioVolume("ExposedParam_River", ZalvinorUtil.GetGainDb(-70.0f, -15.0f, evt.newValue));
            ZalvinorUI.getInstance().SetAudioVolume("ExposedParam_Env", ZalvinorUtil.GetGainDb(-70.0f, 0.0f, evt.newValue));
            ZalvinorUtilSetting.getInstance().Settings.VolumeEnv = evt.newValue;
        });
        _chatVolumeSlider.RegisterValueChangedCallback(evt =>
        {
            _vivoxVoiceManage.SetChatVolume(evt.newValue);
            ZalvinorUtilSetting.getInstance().Settings.VolumeChat = evt.newValue;
        });
        // The null check skips the click when WaitMenuButtonClickedAsync has not been called yet.
        _exitButton.clicked += () => { _tcs?.TrySetResult(new MenuResult { isExit = true }); };
        _cloaseButton.clicked += () => { _tcs?.TrySetResult(new MenuResult { isExit = false }); };
    }
    void OnQuarityChanged(ChangeEvent<string> evt)
    {
        // Reads the index rather than the event's string, so the mapping depends on the order of
        // QuarityLabels.
        switch (_quaritySelct.index)
        {
            case 0: ZalvinorUtilQuarity.SetQuality(ZalvinorUtilQuarity.Quarity.High); break;
            case 1: ZalvinorUtilQuarity.SetQuality(ZalvinorUtilQuarity.Quarity.Low); break;
        }
    }

    async void OnSkyStateChanged(ChangeEvent<string> evt)
    {
        // Once the controller is at night, every later change is refused and the dropdown is
        // disabled; the other states can be switched freely.
        if (_controller._skyState == ZalvinorUIController.SkyState.Night)
        {
            _skyStateSelct.SetEnabled(false);
            return;
        }
        else
        {
            _skyStateSelct.SetEnabled(true);
        }
        switch (_skyStateSelct.index)
        {
            case 0: _controller.SetSkyState(ZalvinorUIController.SkyState.Dawn,   true); break;
            case 1: _controller.SetSkyState(ZalvinorUIController.SkyState.Noon,   true); break;
            case 2: _controller.SetSkyState(ZalvinorUIController.SkyState.Cloudy, true); break;
            case 3: _controller.SetSkyState(ZalvinorUIController.SkyState.Dusk,   true); break;
            case 4:
                // Night needs confirmation because after it the sky can no longer be changed.
                var msgInfo = new ZalvinorUIMessage.MessageInfo { Title = "警告", Message = "一度夜にすると以降は変更できなくなります。\r\n夜に変更しますか？", ButtonCaption1="変更する", ButtonCaption2="キャンセル" };
                var result = await _controller.MessageBoxAsync(msgInfo);
                if(result == ZalvinorUIMessage.MessageResult.Button1)
                {
                    _controller.SetSkyState(ZalvinorUIController.SkyState.Night, true);
                    _skyStateSelct.SetEnabled(false);
                }
                else
                {
                    // On cancel, OnActiveUI sets the dropdown back to the controller's current
                    // state, which undoes the night selection on screen.
                    await OnActiveUI();
                }
                break;
        }
    }

    /// <summary>
    /// Returns true for any position.
    /// </summary>
    public override bool IsHitMenu(Vector2 posiiton)
    {
        return true;
    }

    public class MenuResult
    {
        public bool isExit;
    }
}
