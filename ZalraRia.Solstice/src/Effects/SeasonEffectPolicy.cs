/*
 * Enumerations for crop winter actions, crop hover states and position protection, each with None
 * as its default value.
 */
namespace ZalraRia.Solstice.Effects
{
    public enum CropWinterAction
    {
        None,
        ClearFreeze,
        BeginFreeze,
        StayFreezing,
        Survive,
        Perish,
    }

    public enum CropHover
    {
        None,
        FrostResistant,
        HeatProtected,
        Survived,
        Freezing,
        WillPerish,
        Exposed,
    }

    public enum PositionProtection
    {
        None,
        Interior,
        Terrain,
        Shield,
    }
}
