// Stand-in for Unity (UnityEngine.Rendering): the enums the mod names.
namespace UnityEngine.Rendering {
    public enum ShaderPropertyType {
        Color = 0,
        Float = 2,
        Range = 3,
        Texture = 4
    }
}
