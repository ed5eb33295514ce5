// Stand-in for Unity's UnityEngine.Animator, RuntimeAnimatorController, StateMachineBehaviour,
// AnimatorStateInfo, AnimatorUpdateMode and HumanBodyBones (engine core), written for this project.
// No clips play: parameters are kept as set and humanoid bones come from a bone map the avatar loader fills.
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

        // Where the animation would put the root: with no clips, the transform's own position.
        public Vector3 rootPosition => transform.position;

        public bool GetBool(string name) => _bools.TryGetValue(name, out bool value) && value;
        public void SetBool(string name, bool value) => _bools[name] = value;
        public int GetInteger(string name) => _ints.TryGetValue(name, out int value) ? value : 0;
        public void SetInteger(string name, int value) => _ints[name] = value;
        public void SetTrigger(string name) => _triggers.Add(name);
    }
}
