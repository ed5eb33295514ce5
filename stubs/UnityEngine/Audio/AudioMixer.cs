// Stand-in for Unity's UnityEngine.Audio.AudioMixer (engine core), written for this project. No sound is
// mixed: the exposed parameters keep the values set.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _parameters = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            _parameters[name] = value;
            return true;
        }

        // False for a parameter never set.
        public bool GetFloat(string name, out float value) => _parameters.TryGetValue(name, out value);
    }
}
