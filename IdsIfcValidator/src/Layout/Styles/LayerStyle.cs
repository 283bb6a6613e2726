/*
 * Ten layer styles numbered 0 to 9. Each even value is a base style, and its Compact variant
 * follows at the next odd value.
 */
namespace Layout.Styles {
    internal enum LayerStyle : int {
        Normal = 0,
        Compact = 1,
        Wide = 2,
        WideCompact = 3,
        Tall = 4,
        TallCompact = 5,
        Deep = 6,
        DeepCompact = 7,
        Extra = 8,
        ExtraCompact = 9,
    }
}
