/*
 * Constant shader property names for colour, snow level, shallow and top water colour, foam colour
 * and ripple distance.
 */
namespace ZalraRia.Solstice.Visuals
{
    public static class SeasonShader
    {
        public const string Color = "_Color";
        public const string SnowLevel = "_SnowLevel";
        public const string Shallow = "_ColorBottomShallow";
        public const string Top = "_ColorTop";
        public const string Foam = "_FoamColor";
        public const string Ripple = "_RippleDistance";
    }
}
