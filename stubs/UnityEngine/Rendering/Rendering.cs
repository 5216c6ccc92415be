// Stand-in for Unity (UnityEngine.Rendering): the enums the mod names.
namespace UnityEngine.Rendering {
    public enum ShaderPropertyType {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4
    }

    public enum ShadowCastingMode {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum CompareFunction {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8
    }

    public enum BlendMode {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}
