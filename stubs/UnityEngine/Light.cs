// Stand-in for Unity's UnityEngine.Light, LightType, LightShadows, RenderSettings and DynamicGI (engine core), written
// for this project. Nothing is lit: the values are kept as set.
namespace UnityEngine
{
    public enum LightShadows
    {
        None = 0,
        Hard = 1
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public class Light : Behaviour
    {
        [SerializeField] LightType _type = LightType.Point;
        [SerializeField] Color _color = Color.white;
        [SerializeField] float _intensity = 1f;
        [SerializeField] float _shadowStrength = 1f;
        [SerializeField] LightShadows _shadows;

        public LightType type
        {
            get => _type;
            set => _type = value;
        }

        public Color color
        {
            get => _color;
            set => _color = value;
        }

        public float intensity
        {
            get => _intensity;
            set => _intensity = value;
        }

        public float shadowStrength
        {
            get => _shadowStrength;
            set => _shadowStrength = value;
        }

        public LightShadows shadows
        {
            get => _shadows;
            set => _shadows = value;
        }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public static class DynamicGI
    {
        // There is no global illumination here to bring up to date.
        public static void UpdateEnvironment()
        {
        }
    }
}
