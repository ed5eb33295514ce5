// Stand-in for Unity's UnityEngine.Animator, RuntimeAnimatorController, StateMachineBehaviour,
// AnimatorStateInfo, AnimatorUpdateMode and HumanBodyBones (engine core), written for this project.
// No clips play: a controller is a list of states the Player gives (AnimatorState, the engine's side), each
// entered by a trigger or while a parameter holds a value, with a forward root speed and its behaviours;
// each frame the humanoid bones return to their rest pose, as a playing clip would rewrite them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorUpdateMode
    {
        Normal = 0
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public class RuntimeAnimatorController : Object
    {
        // The engine's side: the states, the first that applies wins; one with no condition is the default.
        public readonly List<AnimatorState> states = new List<AnimatorState>();
    }

    // The engine's side (no Unity counterpart at runtime): one state of a placeholder controller.
    public class AnimatorState
    {
        public string name;
        public string trigger;          // entered by this trigger and played once for length seconds
        public float length;
        public string parameter;        // else entered while this bool (1 = true) or integer equals value
        public int value;
        public float speed;             // root motion forward, in metres a second
        public StateMachineBehaviour[] behaviours = new StateMachineBehaviour[0];
    }

    public struct AnimatorStateInfo
    {
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }
    }

    public class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController _controller;
        [SerializeField] Transform[] _bones = new Transform[(int)HumanBodyBones.LastBone];
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
        readonly HashSet<string> _triggers = new HashSet<string>();
        AnimatorState _state;
        float _stateTime;
        Vector3 _rootDelta;
        Quaternion[] _rest;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set => _controller = value;
        }

        public AnimatorUpdateMode updateMode { get; set; }

        // A humanoid once any bone is known.
        public bool isHuman
        {
            get
            {
                foreach (Transform bone in _bones)
                {
                    if (bone is not null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => _bones[(int)humanBoneId];

        // The avatar loader's side: which transform is which humanoid bone.
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone) => _bones[(int)humanBoneId] = bone;

        // Where the animation puts the root this frame: moved forward at the state's speed.
        public Vector3 rootPosition => transform.position + _rootDelta;

        // The current state's name, for the Player's screen.
        public string stateName => _state?.name;

        public bool GetBool(string name) => _bools.TryGetValue(name, out bool value) && value;
        public void SetBool(string name, bool value) => _bools[name] = value;
        public int GetInteger(string name) => _ints.TryGetValue(name, out int value) ? value : 0;
        public void SetInteger(string name, int value) => _ints[name] = value;
        public void SetTrigger(string name) => _triggers.Add(name);

        // One animation step, after Update: picks the state, runs the behaviours, sets the root motion, and
        // puts the bones back in their rest pose.
        internal void Tick(float deltaTime)
        {
            _stateTime += deltaTime;
            if (_state is null || _state.trigger is null || _stateTime >= _state.length)
            {
                AnimatorState next = _controller.states.Find(s => s.trigger != null && _triggers.Remove(s.trigger))
                    ?? _controller.states.Find(s => s.trigger is null && (s.parameter is null || Value(s.parameter) == s.value));
                if (next != _state || next?.trigger != null)
                {
                    Notify(_state, false);
                    _state = next;
                    _stateTime = 0f;
                    Notify(_state, true);
                }
            }
            _rootDelta = transform.rotation * Vector3.forward * ((_state?.speed ?? 0f) * deltaTime);
            if (_rest is null)
            {
                _rest = new Quaternion[_bones.Length];
                for (int i = 0; i < _bones.Length; i++)
                {
                    _rest[i] = _bones[i] is null ? Quaternion.identity : _bones[i].localRotation;
                }
            }
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] is not null)
                {
                    _bones[i].localRotation = _rest[i];
                }
            }
        }

        int Value(string parameter) => _bools.TryGetValue(parameter, out bool b) ? (b ? 1 : 0) : GetInteger(parameter);

        void Notify(AnimatorState state, bool enter)
        {
            foreach (StateMachineBehaviour behaviour in state?.behaviours ?? new StateMachineBehaviour[0])
            {
                try
                {
                    if (enter)
                    {
                        behaviour.OnStateEnter(this, default, 0);
                    }
                    else
                    {
                        behaviour.OnStateExit(this, default, 0);
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
