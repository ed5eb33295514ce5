// Stand-in for Unity's UnityEngine.Camera (engine core), written for this project. Nothing is drawn; the
// perspective projection serves the screen-point conversions.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        [SerializeField] float _fieldOfView = 60f;
        [SerializeField] float _nearClipPlane = 0.3f;

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera camera in EngineHost.Live<Camera>())
                {
                    if (camera.tag == "MainCamera")
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        // Vertical, in degrees.
        public float fieldOfView
        {
            get => _fieldOfView;
            set => _fieldOfView = value;
        }

        public float nearClipPlane
        {
            get => _nearClipPlane;
            set => _nearClipPlane = value;
        }

        float TanHalfFov => MathF.Tan(_fieldOfView * 0.5f * Mathf.Deg2Rad);
        float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        // Pixels from the bottom left; z is the depth in world units in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float x = p.x / (p.z * TanHalfFov * Aspect);
            float y = p.y / (p.z * TanHalfFov);
            return new Vector3((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height, p.z);
        }

        // The ray from the near plane through the screen point.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float x = (pos.x / Screen.width * 2f - 1f) * TanHalfFov * Aspect;
            float y = (pos.y / Screen.height * 2f - 1f) * TanHalfFov;
            Vector3 local = new Vector3(x, y, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * _nearClipPlane, direction);
        }
    }
}
