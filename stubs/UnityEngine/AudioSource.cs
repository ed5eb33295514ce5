// Stand-in for Unity's UnityEngine.AudioSource and AudioListener (engine core), written for this project.
// No sound is made: play state, volume and mute are kept as set.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        [SerializeField] bool _playOnAwake = true;
        [SerializeField] bool _mute;
        [SerializeField] float _volume = 1f;
        bool? _playing;

        public bool playOnAwake
        {
            get => _playOnAwake;
            set => _playOnAwake = value;
        }

        public bool mute
        {
            get => _mute;
            set => _mute = value;
        }

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        // Until Play or Stop is called, a source plays when it is set to play on awake.
        public bool isPlaying => (_playing ?? _playOnAwake) && isActiveAndEnabled;

        public void Play() => _playing = true;
        public void Stop() => _playing = false;
    }

    public class AudioListener : Behaviour
    {
    }
}
