// Stand-in for UniVRM10's loader (Vrm10, Vrm10Instance, ControlRigGenerationOption), written for this project.
// Reading the GLB into an avatar belongs to a later issue.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace UniVRM10
{
    public enum ControlRigGenerationOption
    {
        None,
        Generate,
    }

    // Sits on the root of a loaded VRM avatar.
    public class Vrm10Instance : MonoBehaviour
    {
    }

    public static class Vrm10
    {
        public static Task<Vrm10Instance> LoadPathAsync(string path, bool canLoadVrm0X = false,
            ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate, bool showMeshes = true)
        {
            throw new NotSupportedException();
        }

        public static Task<Vrm10Instance> LoadBytesAsync(byte[] bytes, bool canLoadVrm0X = false,
            ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate, bool showMeshes = true)
        {
            throw new NotSupportedException();
        }
    }
}
