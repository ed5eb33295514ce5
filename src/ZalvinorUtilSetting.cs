/*
 * Keeps user preferences in a lazily created singleton backed by a JSON file in Unity's persistent
 * data folder. The first getInstance call builds the instance and runs Load, which sets the file
 * path and replaces the defaults with the file's contents when the file exists. Each UserSettings
 * property setter saves the whole object immediately, but only when the new value differs from the
 * old one.
 */
using UnityEngine;
using System.IO;
using static ZalvinorUtilQuarity;
using System;

public class ZalvinorUtilSetting
{
    /// <summary>
    /// JsonUtility serializes the private [SerializeField] fields, not these properties, so reading
    /// the file in Load fills the fields directly without triggering any Save.
    /// </summary>
    [Serializable]
    public class UserSettings
    {
        public string HandleName
        {
            get
            {
                return _handleName;
            }
            set
            {
                if(_handleName != value)
                {
                    _handleName = value;
                    // The setter goes through getInstance, so using it before the singleton exists
                    // first creates the singleton and loads the file.
                    ZalvinorUtilSetting.getInstance().Save();
                }
            }
        }
        public Quarity Quority
        {
            get
            {
                return _quarity;
            }
            set
            {
                if (_quarity != value)
                {
                    _quarity = value;
                    ZalvinorUtilSetting.getInstance().Save();
                }
            }
        }
        public float VolumeMaster
        {
            get
            {
                return _volumeMaster;
            }
            set
            {
                if (_volumeMaster != value)
                {
                    _volumeMaster = value;
                    ZalvinorUtilSetting.getInstance().Save();
                }
            }
        }
        public float VolumeEnv
        {
            get
            {
                return _volumeEnv;
            }
            set
            {
                if (_volumeEnv != value)
                {
                    _volumeEnv = value;
                    ZalvinorUtilSetting.getInstance().Save();
                }
            }
        }
        public float VolumeMic
        {
            get
            {
                return _volumeMic;
            }
            set
            {
                if (_volumeMic != value)
                {
                    _volumeMic = value;
                    ZalvinorUtilSetting.getInstance().Save();
                }
            }
        }
        public float VolumeChat
        {
            get
            {
                return _volumeChat;
            }
            set
            {
                if (_volumeChat != value)
                {
                    _volumeChat = value;
                    ZalvinorUtilSetting.getInstance().Save();
                }
            }
        }

        public string RoomName
        {
            get
            {
                return _roomName;
            }
            set
            {
                if (_roomName != value)
                {
                    _roomName = value;
                    ZalvinorUtilSetting.getInstance().Save();
                }
            }
        }

        [SerializeField] private string _handleName = "";
        [SerializeField] private float _volumeMaster = 25;
        [SerializeField] private float _volumeEnv = 10;
        [SerializeField] private float _volumeMic = 100;
        [SerializeField] private float _volumeChat = 100;
        [SerializeField] private Quarity _quarity = Quarity.Low;
        [SerializeField] private string _roomName = "Free";
    };
    private static ZalvinorUtilSetting _instance;
    private string _filePath;
    public UserSettings Settings { get; private set; } = new UserSettings();

    public static ZalvinorUtilSetting getInstance()
    {
        if (_instance == null)
        {
            _instance = new ZalvinorUtilSetting();
            _instance.Load();
        }
        return _instance;
    }

    private ZalvinorUtilSetting()
    {
    }

    /// <summary>
    /// 設定を保存
    /// </summary>
    public void Save()
    {
        try
        {
            // オブジェクトをJSON文字列に変換
            string json = JsonUtility.ToJson(Settings, true);
            // _filePath is set in Load, which getInstance runs before returning the instance, so
            // Save always has a path. Write failures are logged and not rethrown.
            File.WriteAllText(_filePath, json);
            Debug.Log("設定を自動保存しました。");
        }
        catch (Exception e)
        {
            Debug.LogError("保存に失敗しました: " + e.Message);
        }
    }

    private void Load()
    {
        // Without a file, the defaults stay in memory and nothing is written until a setter
        // changes a value.
        _filePath = Path.Combine(Application.persistentDataPath, "user_settings.json");
        // ファイルが存在すれば読み込み、なければ初期値（new UserSettings()）を使用
        if (File.Exists(_filePath))
        {
            try
            {
                string json = File.ReadAllText(_filePath);
                // FromJson returns a new UserSettings object instead of updating the existing one.
                // Unreadable or malformed content falls back to a new default object.
                Settings = JsonUtility.FromJson<UserSettings>(json);
                Debug.Log("設定をロードしました。");
            }
            catch (Exception e)
            {
                Debug.LogError("ロードに失敗したため初期化します: " + e.Message);
                // This fallback resets only the in-memory values; the unreadable file stays on
                // disk until the next change triggers Save.
                Settings = new UserSettings();
            }
        }
    }


}
