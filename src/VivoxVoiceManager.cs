/*
 * Manages voice chat for the current room through the Vivox service. Awake initializes Unity
 * Services and Vivox and subscribes to channel events. StartVoiceChatAsync logs in, and
 * JoinVoiceChat joins a positional channel and a group channel named from the room id.
 * LeaveVoiceChat and StopVoiceChatAsync undo those two steps. The fields _initialized, _loggedIn
 * and _chatState gate each step, so callers must initialize, log in and then join, in that order.
 * While in 3D mode, Update pushes the local player's position every frame, and the self
 * participant's audio energy is relayed only for the channel carrying the microphone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Core;
using Unity.Services.Vivox;
using GalriRo;
using Channel3DProperties = Unity.Services.Vivox.Channel3DProperties;

public class VivoxVoiceManager : MonoBehaviour
{
    //----------------------------------------------------------------------
    public enum ChatState
    {
        ChatOFF,
        Chat2DIn,
        Chat3DIn,
    };

    //----------------------------------------------------------------------
    public bool IsVoiceChatActive { get; private set; }

    /// <summary>
    /// 自分の AudioEnergy（0.0〜1.0）が変化したときに発火するイベント。
    /// </summary>
    public Action<double> OnSelfAudioEnergyChanged;

    //----------------------------------------------------------------------
    private bool      _initialized  = false;
    private bool      _loggedIn     = false;
    private ChatState _chatState    = ChatState.ChatOFF;
    private bool      _bReady       = false;
    /// <summary>
    /// Name of the positional channel joined by JoinVoiceChat, or null when none; Update and
    /// OnAudioEnergyChanged compare against it so they act only on a channel this instance joined.
    /// </summary>
    private string    _joined3DChannelName = null;
    /// <summary>
    /// Keeps the exact lambda attached to each self participant, because a newly built lambda would
    /// not match when OnParticipantRemoved or OnDestroy detaches it.
    /// </summary>
    private readonly Dictionary<VivoxParticipant, Action> _audioEnergyHandlers = new();
    //----------------------------------------------------------------------
    public async void Awake()
    {
        // Awake is async void, so Unity continues after the first await; a failure is logged below
        // and leaves _initialized false, which makes later joins refuse.
        try
        {
            // Skipped when Unity Services is already initialized elsewhere, in which case the
            // credentials below are not applied.
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                await UnityServices.InitializeAsync(new InitializationOptions()
                .SetVivoxCredentials(
                    "https://unity.vivox.com/appconfig/YOUR_VIVOX_APP_ID",// /appconfig part from your dashboard
                    "mtu1xp.vivox.com",// VivoxServer part from your dashboard
                    "YOUR_VIVOX_ISSUER",
                    ""
                    ));
            }

            VivoxService.Instance.SetTokenProvider(new VivoxTokenProvider());

            // With DTX off, audio is sent continuously instead of being dropped during silence.
            var vivoxConfig = new VivoxConfigurationOptions()
            {
                EnableDtx = false
            };

            await VivoxService.Instance.InitializeAsync(vivoxConfig);

            _initialized = true;
            Debug.Log("Unity Services is initialized.");
            // These handlers track the self participant and the positional channel name, and
            // OnDestroy detaches them.
            VivoxService.Instance.ParticipantAddedToChannel   += OnParticipantAdded;
            VivoxService.Instance.ParticipantRemovedFromChannel += OnParticipantRemoved;
            VivoxService.Instance.ChannelLeft                  += OnChannelLeft;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    //----------------------------------------------------------------------
    void Update()
    {
        // Until Unity Services reports Initialized, this logs an error every frame and does
        // nothing else.
        if (UnityServices.State != ServicesInitializationState.Initialized)
        {
            Debug.LogError("Unity Services is not initialized.");
            return;
        }

        // Position is pushed only while the microphone targets the positional channel; in 2D mode
        // that channel stays joined but is not updated.
        if (_chatState == ChatState.Chat3DIn)
        {
            GameObject localPlayer = ZalvinorAvatarsManager.getInstance().GetLocalPlayer();
            if (null == localPlayer)
            {
                return;
            }

            try
            {
                // For room "abc" this gives "abc_3D"; if the room changed since joining or
                // OnChannelLeft cleared the stored name, the names differ and the frame is
                // skipped.
                string room3DName = ZalvinorAvatarsManager.getInstance().GetRoomId() + "_3D";
                if (room3DName != _joined3DChannelName)
                {
                    return;
                }

                VivoxService.Instance.Set3DPosition(localPlayer, room3DName, true);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    //----------------------------------------------------------------------
    async void OnDestroy()
    {
        // Channels are left before logout, and the detaching below waits for both; because
        // OnDestroy is async void, that may run after the component is gone.
        await LeaveVoiceChat();
        await StopVoiceChatAsync();
        VivoxService.Instance.ParticipantAddedToChannel   -= OnParticipantAdded;
        VivoxService.Instance.ParticipantRemovedFromChannel -= OnParticipantRemoved;
        VivoxService.Instance.ChannelLeft                  -= OnChannelLeft;
        // Detaches the handlers OnParticipantRemoved did not already remove, then empties the
        // dictionary.
        foreach (var kv in _audioEnergyHandlers)
        {
            kv.Key.ParticipantAudioEnergyChanged -= kv.Value;
            kv.Key.ParticipantSpeechDetected     -= OnSpeechDetected;
        }
        _audioEnergyHandlers.Clear();
        _initialized = false;
    }

    //----------------------------------------------------------------------
    public async Task StartVoiceChatAsync()
    {
        // _loggedIn is set only after LoginAsync succeeds, so a failed login can be retried by
        // calling again.
        if (_loggedIn)
        {
            return;
        }

        try
        {
            if (!_loggedIn)
            {
                string playerId = ZalvinorAvatarsManager.getInstance().GetPlayerId();
                Debug.Log("playerId:[" + playerId + "]");
                LoginOptions loginOptions = new LoginOptions();
                loginOptions.PlayerId    = playerId;
                loginOptions.DisplayName = "Player";
                await VivoxService.Instance.LoginAsync(loginOptions);
                _loggedIn = true;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    //----------------------------------------------------------------------
    public async Task JoinVoiceChat()
    {
        // Requires both Awake's initialization and a completed login; the same error text is
        // logged for either missing step.
        if (!_initialized || !_loggedIn)
        {
            Debug.LogError("Unity Services is not initialized.");
            return;
        }
        if (_chatState != ChatState.ChatOFF)
        {
            return;
        }

        try
        {
            await RequestMicrophonePermission();

            string roomId = ZalvinorAvatarsManager.getInstance().GetRoomId();
            // Positional settings: audible distance 32, conversational distance 2, fade intensity
            // 1.0, with volume falling off inversely with distance.
            var _3d_options = new Channel3DProperties(  32, 2, 1.0f, AudioFadeModel.InverseByDistance);
            await VivoxService.Instance.JoinPositionalChannelAsync(roomId + "_3D",ChatCapability.AudioOnly, _3d_options);
            // State is recorded right after the positional join, so if the group join throws, the
            // instance stays in Chat3DIn with only the 3D channel joined.
            _joined3DChannelName = roomId + "_3D";
            _chatState = ChatState.Chat3DIn;
            await VivoxService.Instance.JoinGroupChannelAsync(roomId + "_2D",ChatCapability.AudioOnly);
            SetAudioMode(true);
        }
        catch (Exception exp)
        {
            Debug.LogException(exp);
        }
    }

    //----------------------------------------------------------------------
    public void SetAudioMode(bool b3DChannel)
    {
        if (!_initialized || !_loggedIn)
        {
            Debug.LogError("Unity Services is not initialized.");
            return;
        }
        string roomId = ZalvinorAvatarsManager.getInstance().GetRoomId();
        // TransmissionMode.Single sends the microphone to the named channel only, so switching
        // moves transmission between roomId_3D and roomId_2D while both stay joined.
        if (b3DChannel)
        {
            VivoxService.Instance.SetChannelTransmissionModeAsync(TransmissionMode.Single, roomId + "_3D");
            _chatState = ChatState.Chat3DIn;
        }
        else
        {
            VivoxService.Instance.SetChannelTransmissionModeAsync(TransmissionMode.Single, roomId + "_2D");
            _chatState = ChatState.Chat2DIn;
        }
    }

    //----------------------------------------------------------------------
    public void SetMicMute(bool bMute)
    {
        if (bMute)
        {
            VivoxService.Instance.MuteInputDevice();
        }
        else
        {
            VivoxService.Instance.UnmuteInputDevice();
        }
    }

    //----------------------------------------------------------------------
    public void SetMicVolume(float sliderValue)
    {
        // Maps a 0–100 slider onto -50..0: 100 gives 0, 50 gives -25, and 0 gives -50.
        int volume = Mathf.RoundToInt((sliderValue / 100f) * 50 - 50f);
        VivoxService.Instance.SetInputDeviceVolume(volume);
    }

    //----------------------------------------------------------------------
    public void SetChatVolume(float sliderValue)
    {
        int volume = Mathf.RoundToInt((sliderValue / 100f) * 50 - 50f);
        VivoxService.Instance.SetOutputDeviceVolume(volume);
    }

    //----------------------------------------------------------------------
    public async Task LeaveVoiceChat()
    {
        try
        {
            // State is reset only if leaving succeeds, so after a failure the instance still
            // reports being in a chat.
            if (_chatState != ChatState.ChatOFF)
            {
                await VivoxService.Instance.LeaveAllChannelsAsync();
                _chatState = ChatState.ChatOFF;
                _joined3DChannelName = null;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    //----------------------------------------------------------------------
    public async Task StopVoiceChatAsync()
    {
        try
        {
            // _loggedIn is cleared only after a successful logout.
            if (_loggedIn)
            {
                await VivoxService.Instance.LogoutAsync();
                _loggedIn = false;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    //----------------------------------------------------------------------
    // 自分が入室したときに一度だけ登録
    private void OnParticipantAdded(VivoxParticipant participant)
    {
        // 自分のParticipantだけに限定
        if (!participant.IsSelf) return;

        Debug.Log($"[Vivox] Self participant added. PlayerId={participant.PlayerId}, Channel={participant.ChannelName}, " + $"IsInAudio={participant.IsInAudio}");

        // ハンドラを生成して記録
        if (_audioEnergyHandlers.ContainsKey(participant)) return;
        // The event passes no arguments, so the lambda captures the participant, which tells
        // OnAudioEnergyChanged which channel's energy changed.
        Action handler = () => OnAudioEnergyChanged(participant);
        _audioEnergyHandlers.Add(participant, handler);

        participant.ParticipantAudioEnergyChanged += handler;
        participant.ParticipantSpeechDetected += OnSpeechDetected;
    }

    //----------------------------------------------------------------------
    private void OnParticipantRemoved(VivoxParticipant participant)
    {
        if (!participant.IsSelf) return;

        // 登録済みのハンドラを解除して辞書から削除
        if (_audioEnergyHandlers.TryGetValue(participant, out Action handler))
        {
            participant.ParticipantAudioEnergyChanged -= handler;
            participant.ParticipantSpeechDetected -= OnSpeechDetected;
            _audioEnergyHandlers.Remove(participant);
            Debug.Log("[Vivox] Self participant removed.");
        }
    }

    private void OnChannelLeft(string channelName)
    {
        // Clearing the name stops Update's position pushes and, in 3D mode, makes
        // OnAudioEnergyChanged drop events, since the comparison target becomes null.
        if (_joined3DChannelName == channelName)
        {
            _joined3DChannelName = null;
        }
    }

    //----------------------------------------------------------------------
    // このインスタンス自身の AudioEnergy が変わったら呼ばれる
    private void OnAudioEnergyChanged(VivoxParticipant participant)
    {
        if (OnSelfAudioEnergyChanged == null || _chatState == ChatState.ChatOFF) return;

        // In Chat2DIn for room "abc", only events from "abc_2D" pass and the self participant's
        // "abc_3D" events are dropped, so listeners get one stream.
        string currentChannelName = _chatState == ChatState.Chat3DIn
            ? _joined3DChannelName
            : ZalvinorAvatarsManager.getInstance().GetRoomId() + "_2D";

        if (participant.ChannelName != currentChannelName) return;

        double energy = participant.AudioEnergy;
        OnSelfAudioEnergyChanged?.Invoke(energy);
    }

    //----------------------------------------------------------------------
    private void OnSpeechDetected()
    {
        // You can use this event to update UI elements or trigger animations
    }

    //----------------------------------------------------------------------
    private Task<bool> RequestMicrophonePermission()
    {
        // Returns an already completed task holding true, so the await in JoinVoiceChat finishes
        // at once.
        return Task.FromResult(true);
    }

    //----------------------------------------------------------------------
    private int GetAndroidSdkVersion()
    {
        // Reads the static SDK_INT field of android.os.Build.VERSION through JNI; the using block
        // disposes the Java class reference.
        using (var version = new AndroidJavaClass("android.os.Build$VERSION"))
        {
            return version.GetStatic<int>("SDK_INT");
        }
    }
}
