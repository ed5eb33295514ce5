// Stand-in for Unity's UnityEngine.ParticleSystem (engine core), written for this project. No particles are
// simulated: the play state is kept.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        // Plays from the start, as a system set to play on awake does.
        [SerializeField] bool _playing = true;

        public bool isPlaying => _playing && gameObject.activeInHierarchy;

        public void Play() => _playing = true;
        public void Stop() => _playing = false;
    }
}
