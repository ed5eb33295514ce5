/*
 * Drives the main screen where a player picks a cached avatar, enters a handle name and a room
 * name, and connects to the avatar server. Each time the view becomes active, InitializeAsync
 * rebuilds the dropdown from the cache, putting the logged-in user's decrypted avatar first, and
 * fills _avatarLocalPathMap from display name to local path. The dropdown callback and the start
 * button both look names up in that map. Pressing start checks the input, saves settings, asks for
 * a connection and polls up to 60 seconds for a player ID before switching to the play UI.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GalriRo;
using UnityEngine.UIElements;

public class ZalvinorUIViewMain : ZalvinorUIViewBase
{
    /// <summary>
    /// Maps a VRM display name to its file in the cache; names are the keys, so two files with the
    /// same VRM name give one entry, the first one added.
    /// </summary>
    Dictionary<string, string> _avatarLocalPathMap = new Dictionary<string, string>();
    /// <summary>
    /// Registers the dropdown callback on _avatarListField, which is assigned in OnEnable, so
    /// OnEnable has to run before this.
    /// </summary>
    protected override void OnInitialize()
    {
        ZalvinorAvatarsManager.getInstance().GetCachePath();
        _avatarListField.RegisterValueChangedCallback(OnDropdownChanged);
    }

    VisualElement _root;
    DropdownField _avatarListField;
    VisualElement _avatarImage;
    TextField _nameField;
    TextField _roomField;
    Button _startButton;
    Button _exitButton;

    void OnEnable()
    {
        var doc = GetComponent<UIDocument>();
        _root = doc.rootVisualElement;
        _avatarListField = _root.Q<DropdownField>("AvatarList");
        _avatarImage = _root.Q<VisualElement>("AvatarImage");
        _nameField = _root.Q<TextField>("NameField");
        _roomField = _root.Q<TextField>("RoomField");
        _exitButton = _root.Q<Button>("ExitButton");
        _startButton = _root.Q<Button>("StartButton");

        _roomField.value = ZalvinorUtilSetting.getInstance().Settings.RoomName;
        // Logs out only when a login is active, then returns to the top screen in either case.
        _exitButton.clicked += async () => {
            if(ZalvinorLoginManager.getInstance().IsLoggedIn())
            {
                ZalvinorLoginManager.getInstance().LogoutAsync();
            }
            await ChangeUI("TopUI");
        };
        if (_startButton != null)
        {
            _startButton.clicked += OnStartButtonClicked;
        }
    }
    void OnDisable()
    {
        if (_avatarListField != null)
        {
            _avatarListField.UnregisterValueChangedCallback(OnDropdownChanged);
        }
    }

    protected override async Task OnActiveUI()
    {
        await InitializeAsync();
    }

    async void OnStartButtonClicked()
    {
        var errors = new List<string>();
        // Name and room are checked after trimming, so input of only spaces counts as empty; both
        // problems are collected so that one message shows them all.
        if (_nameField.value == null || _nameField.value.Trim().Length == 0) { errors.Add("名前を入力してください。"); }
        if (_roomField.value == null || _roomField.value.Trim().Length == 0) { errors.Add("位相名を指定してください。"); }
        if( 0 < errors.Count)
        {
            string msg = string.Empty;
            // The bullet prefix is used only with two or more errors; a single error shows as its
            // text followed by a line break.
            string l = 1 < errors.Count ? "・" : "";
            foreach (var err in errors) { msg += (l + err + "\r\n"); }
            await _controller.MessageBoxAsync(new ZalvinorUIMessage.MessageInfo { Title = "警告", Message = msg, ButtonCaption1 = "OK", ButtonCaption2 = null });
            return;
        }
        ZalvinorUtilSetting.getInstance().Settings.RoomName = _roomField.value;
        // The handle name is saved trimmed, while the room name is saved exactly as entered.
        ZalvinorUtilSetting.getInstance().Settings.HandleName = _nameField.value.Trim();
        ZalvinorAvatarsManager.getInstance().SetPlayerName(_nameField.value);
        // With no map entry for the selection, for example an empty list, the method ends quietly
        // after the settings have already been saved.
        if (!_avatarLocalPathMap.TryGetValue(_avatarListField.value, out var localPath)) { return; }
        
        //サーバーへの接続処理
        ZalvinorUI.getInstance().ProgressStart("Connect\r\nAvatarServer");
        // The server gets the base file name only, e.g. "Avatar_x.vrm" becomes "Avatar_x".
        var fileName = Path.GetFileNameWithoutExtension(localPath);
        _controller.ConnectAvatarServer(fileName, _roomField.value, _nameField.value);

        //プレイヤーID受信待ち（最大60秒）
        for (int loop = 0; loop < 60; loop++)
        {
            string id = ZalvinorAvatarsManager.getInstance().GetPlayerId();
            if(id != null && id.Length > 0) { break; }
            await Task.Delay(1000);
        }
        ZalvinorUI.getInstance().ProgressEnd();
        // Checks again after the progress indicator closes; if there is still no ID, the view
        // stays on this screen without a message.
        if (string.IsNullOrEmpty(ZalvinorAvatarsManager.getInstance().GetPlayerId())) { return; }
        await ChangeUI("PlayUI");
    }

    async Task InitializeAsync()
    {
        // Clears the value, choices and map first, so activating the view again does not pile up
        // entries.
        _avatarListField.value = null;
        _avatarListField.choices.Clear();
        _avatarLocalPathMap.Clear();
        _nameField.value = ZalvinorUtilSetting.getInstance().Settings.HandleName;
        if (ZalvinorLoginManager.getInstance().IsLoggedIn())
        {
            //ログイン中の場合の処理
            string MyFileName = await ZalvinorLoginManager.getInstance().GetMyAvatarFileName();
            string localPath = Path.Combine(ZalvinorAvatarsManager.getInstance().GetCachePath(), MyFileName);
            // The logged-in user's file is encrypted, so its bytes are decrypted with the key
            // before the name is read; it is added first and so sits at index 0.
            if (File.Exists(localPath))
            {
                var name = VrmMetaReader.GetVrmName(ZalvinorUtil.Decrypt(File.ReadAllBytes(localPath), ZalvinorUtil.GetEncryptionKey()));
                _avatarListField.choices.Add(name);
                _avatarLocalPathMap.Add(name, localPath);
            }
        }
        LoadAllVrmFiles();
        // Selecting index 0 changes the value from null, which fires OnDropdownChanged and loads
        // the first entry's thumbnail.
        _avatarListField.index = 0;
        ZalvinorUI.getInstance().ProgressEnd();
        await Task.CompletedTask;
    }

    void LoadAllVrmFiles()
    {
        var files = Directory.GetFiles(ZalvinorAvatarsManager.getInstance().GetCachePath(), "*.vrm");
        foreach (var file in files)
        {
            // Lists only files whose names start with "Avatar_"; unlike the login avatar, these
            // are read by path without decryption.
            if (!Path.GetFileName(file).StartsWith("Avatar_")) { continue; }
            var name = VrmMetaReader.GetVrmName(file);
            // Skips names that are already present, such as the logged-in avatar added earlier.
            if (_avatarLocalPathMap.ContainsKey(name)) { continue; }
            _avatarListField.choices.Add(name);
            _avatarLocalPathMap.Add(name, file);
        }
    }

    void OnDropdownChanged(ChangeEvent<string> evt)
    {
        if (evt.newValue == null) { return; }
        if (!_avatarLocalPathMap.TryGetValue(evt.newValue, out var localPath)) { return; }
        //サムネイル画像取得
        var pngPath = Path.GetFileNameWithoutExtension(localPath) + ".png";
        var texture = VrmThumbnailFixedExtractor.LoadTextureFromPng(Path.Combine(ZalvinorAvatarsManager.getInstance().GetCachePath(), pngPath));
        _avatarImage.style.backgroundImage = new StyleBackground(texture);
    }
}
