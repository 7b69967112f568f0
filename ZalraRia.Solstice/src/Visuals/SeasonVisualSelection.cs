/*
 * Sorts a shader name and a material name into VisualTarget flags or a frost bucket, using
 * case-insensitive substring tests. Select and FrostTexture both turn null names into empty
 * strings and drop any shader that Excluded matches before anything else. Select gives water
 * shaders only the water flags that the caller's booleans request; other surfaces get an optional
 * Snow flag plus at most one colour flag. FrostTexture accepts only grass and leafy shaders,
 * rejects woody names through BarkOnly, and uses GroundClutter to choose leaf-style frost for
 * grass shaders.
 */
namespace ZalraRia.Solstice.Visuals
{
    using System;

    /// <summary>Chooses the Unity materials and shader parameters Solstice may tune.</summary>
    public static class SeasonVisualSelection
    {
        /// <summary>Decides visual targets from shader and material names without naming game files.</summary>
        public static VisualTarget Select(
            string shaderName,
            string materialName,
            bool color,
            bool snowLevel,
            bool shallow,
            bool foam = false,
            bool ripple = false,
            bool top = false)
        {
            // Null names become empty strings so that Has can call IndexOf on them; calling
            // IndexOf on a null string would throw.
            string shader = shaderName ?? "";
            string material = materialName ?? "";
            if (shader.Length == 0 && material.Length == 0)
            {
                return VisualTarget.None;
            }

            // Only the shader name is checked for exclusion, so no material name can bring an
            // excluded shader back.
            if (Excluded(shader))
            {
                return VisualTarget.None;
            }

            VisualTarget targets = VisualTarget.None;
            // The water branch returns early, so a water shader never gets Snow or a colour flag;
            // for example "Custom/Water" with shallow and foam true yields ShallowWater |
            // WaterFoam.
            if (Has(shader, "water"))
            {
                if (shallow)
                {
                    targets |= VisualTarget.ShallowWater;
                }

                if (top)
                {
                    targets |= VisualTarget.WaterTop;
                }

                if (foam)
                {
                    targets |= VisualTarget.WaterFoam;
                }

                if (ripple)
                {
                    targets |= VisualTarget.WaterRipple;
                }

                return targets;
            }

            // Snow does not depend on the colour flag, so with snowLevel true and color false the
            // result is Snow alone.
            if (snowLevel)
            {
                targets |= VisualTarget.Snow;
            }

            if (!color)
            {
                return targets;
            }

            // The else-if chain stops at the first match and tests shader names before material
            // names, so at most one colour flag is set; a "Custom/Grass" shader with a "leaf_bush"
            // material yields Grass.
            if (Has(shader, "grass"))
            {
                targets |= VisualTarget.Grass;
            }
            else if (Has(shader, "vegetation") || Has(shader, "foliage") || Has(shader, "leaf"))
            {
                targets |= VisualTarget.Leaf;
            }
            else if (Has(shader, "terrain") || Has(shader, "heightmap"))
            {
                targets |= VisualTarget.Terrain;
            }
            else if (Has(material, "grass"))
            {
                targets |= VisualTarget.Grass;
            }
            else if (Has(material, "leaf") || Has(material, "bush")
                || Has(material, "shrub") || Has(material, "foliage"))
            {
                targets |= VisualTarget.Leaf;
            }

            return targets;
        }

        /// <summary>Names that must keep their original colors even inside foliage materials.</summary>
        public static bool BarkOnly(string name)
        {
            // Null or empty names count as not bark, and this check also keeps Has from being
            // called on null.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Matching finds the fragment anywhere in the name, ignoring case, so "Birch_Bark" and
            // "BIRCH_BARK" both match.
            return Has(name, "bark") || Has(name, "trunk") || Has(name, "log") || Has(name, "stem");
        }

        /// <summary>Decides whether a shader names a surface the winter frost overlay belongs on.</summary>
        public static bool FrostTexture(string shaderName, string materialName, out bool leaves)
        {
            // A null texture name is treated as absent by the four-argument overload.
            return FrostTexture(shaderName, materialName, null, out leaves);
        }

        /// <summary>Decides frost texture bucket with optional live texture name.</summary>
        public static bool FrostTexture(string shaderName, string materialName, string textureName, out bool leaves)
        {
            // leaves is set before any return, so every false result leaves it false.
            leaves = false;
            string shader = shaderName ?? "";
            string material = materialName ?? "";
            if (shader.Length == 0 && material.Length == 0 && string.IsNullOrEmpty(textureName))
            {
                return false;
            }

            if (Excluded(shader))
            {
                return false;
            }

            // Water, terrain and heightmap shaders are rejected before the bark test.
            if (Has(shader, "water") || Has(shader, "terrain") || Has(shader, "heightmap"))
            {
                return false;
            }

            // Woody names in either the material or the shader turn the frost off, even for a
            // grass or leaf shader.
            if (BarkOnly(material) || BarkOnly(shader))
            {
                return false;
            }

            if (Has(shader, "grass"))
            {
                // A grass shader always takes frost; leaf-style frost is chosen only when the
                // material or texture name is ground clutter.
                leaves = GroundClutter(material) || GroundClutter(textureName);
                return true;
            }

            if (Has(shader, "vegetation") || Has(shader, "foliage") || Has(shader, "leaf"))
            {
                // Vegetation, foliage and leaf shaders always take leaf-style frost.
                leaves = true;
                return true;
            }

            return false;
        }

        /// <summary>Cross grass style planes with leaf-style frost (separate draw calls from basis grass).</summary>
        public static bool GroundClutter(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // A match on any one fragment is enough, ignoring case.
            return Has(name, "groundcover")
                || Has(name, "ormbunke")
                || Has(name, "fern")
                || Has(name, "shrub")
                || Has(name, "bush")
                || Has(name, "waterlil")
                || Has(name, "clutter")
                || Has(name, "grasscross_forest")
                || Has(name, "vass");
        }

        private static bool Excluded(string shader)
        {
            // A match on any one of these fragments excludes the shader from both Select and
            // FrostTexture.
            return Has(shader, "creature")
                || Has(shader, "character")
                || Has(shader, "player")
                || Has(shader, "ui/")
                || Has(shader, "gui/")
                || Has(shader, "textmesh")
                || Has(shader, "particle")
                || Has(shader, "sprite")
                || Has(shader, "font")
                || Has(shader, "decal");
        }

        private static bool Has(string text, string part)
        {
            // OrdinalIgnoreCase compares characters without culture rules, so the result is the
            // same on every system locale.
            return text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
