/*
 * VisualTarget is a bit-flag set of surfaces that combine with |, with None as the empty set.
 * TintChannel is a plain list of tint channels.
 */
using System;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Visuals
{
    [Flags]
    public enum VisualTarget
    {
        None = 0,
        Grass = 1 << 0,
        Leaf = 1 << 1,
        Terrain = 1 << 2,
        Snow = 1 << 3,
        ShallowWater = 1 << 4,
        WaterTop = 1 << 5,
        WaterFoam = 1 << 6,
        WaterRipple = 1 << 7,
        WaterSurface = 1 << 8,
    }

    public enum TintChannel
    {
        Grass,
        Leaf,
        Terrain,
        Map,
        ShallowWater,
    }
}
