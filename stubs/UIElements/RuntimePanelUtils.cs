// Stand-in for Unity's UnityEngine.UIElements.RuntimePanelUtils, written for this project. The runtime panel
// covers the screen at scale 1 (no PanelSettings scaling), so a panel point is the screen point measured
// from the top-left corner.
namespace UnityEngine.UIElements
{
    public static class RuntimePanelUtils
    {
        // screenPosition is already measured from the top (as Unity's callers pass it).
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            return screenPosition;
        }

        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            return ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        }
    }
}
