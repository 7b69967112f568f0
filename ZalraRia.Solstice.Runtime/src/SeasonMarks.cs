/*
 * Builds season sprites and a heat sprite from pixel data that SeasonIcon draws, and caches each
 * on first request. Every getter returns null where UI is not allowed. For also needs the
 * SeasonIcons setting, while Mark and Heat ignore it. ReleaseDestroyed drops only entries whose
 * sprite or texture has been destroyed, so they are built again. Shutdown destroys and clears
 * everything.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Visuals;

using UnityEngine;

namespace ZalraRia.Solstice.Runtime;

// Icons are drawn in code and generated lazily, only where UI is allowed.
public static class SeasonMarks
{
    /// <summary>
    /// Parallel arrays indexed by the season's integer value, so the texture and sprite at one
    /// index belong together.
    /// </summary>
    private static readonly Texture2D[] textures = new Texture2D[Seasons.Count];
    private static readonly Sprite[] sprites = new Sprite[Seasons.Count];
    private static Texture2D heatTexture;
    private static Sprite heatSprite;

    public static Sprite For(Season season)
    {
        if (!CyribexHeadless.AllowsUi) return null;
        var settings = Plugin.Settings;
        return settings != null && settings.Get<bool>(SolsticeSettings.Visuals.SeasonIcons)
            ? Mark(season) : null;
    }
    public static Sprite Mark(Season season)
    {
        // The hosted server has no Unity surface: never allocate UI.
        if (!CyribexHeadless.AllowsUi) return null;
        int index = (int)season;
        // The unsigned cast rejects negative and too large indexes in one comparison, since -1
        // becomes a huge value.
        if ((uint)index >= (uint)sprites.Length) return null;
        if (sprites[index] != null) return sprites[index];

        // The drawn bytes are loaded as an RGBA32 texture of Size by Size pixels.
        byte[] pixels = SeasonIcon.Draw(season);
        textures[index] = Texture(pixels, "SolsticeSeason" + season);
        // Using Size as pixels per unit makes the centred sprite one world unit across.
        sprites[index] = Sprite.Create(textures[index], new Rect(0, 0, SeasonIcon.Size, SeasonIcon.Size),
            new Vector2(.5f, .5f), SeasonIcon.Size);
        return sprites[index];
    }

    public static Sprite Heat()
    {
        if (!CyribexHeadless.AllowsUi) return null;
        if (heatSprite != null) return heatSprite;
        heatTexture = Texture(SeasonIcon.DrawHeat(), "SolsticeHeat");
        heatSprite = Sprite.Create(heatTexture, new Rect(0, 0, SeasonIcon.Size, SeasonIcon.Size),
            new Vector2(.5f, .5f), SeasonIcon.Size);
        return heatSprite;
    }

    private static Texture2D Texture(byte[] pixels, string name)
    {
        // The texture has no mipmaps.
        Texture2D texture = new Texture2D(SeasonIcon.Size, SeasonIcon.Size, TextureFormat.RGBA32, false);
        texture.name = name;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.SetPixelData(pixels, 0);
        // Passing true as the second argument frees the CPU copy of the pixels after upload, so
        // the texture can no longer be read back.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Only season sprites count here, so the heat sprite gives false.
    /// </summary>
    public static bool Owns(Sprite sprite)
    {
        if (sprite == null) return false;
        for (int i = 0; i < sprites.Length; i++)
            if (sprites[i] == sprite) return true;
        return false;
    }

    // Unity objects may be destroyed while our references remain. Discard the
    // dead ones so the next enabled draw regenerates instead of rendering a
    // permanent blank.
    public static void ReleaseDestroyed()
    {
        for (int i = 0; i < sprites.Length; i++)
        {
            // A pair is kept only when both objects are alive, because Unity compares destroyed
            // objects as equal to null.
            if (sprites[i] != null && textures[i] != null) continue;
            if (sprites[i] != null) Object.Destroy(sprites[i]);
            if (textures[i] != null) Object.Destroy(textures[i]);
            sprites[i] = null;
            textures[i] = null;
        }
        // The heat pair follows the same rule: if either half is gone, both are dropped.
        if (heatSprite != null && heatTexture != null) return;
        if (heatSprite != null) Object.Destroy(heatSprite);
        if (heatTexture != null) Object.Destroy(heatTexture);
        heatSprite = null;
        heatTexture = null;
    }

    public static void Shutdown()
    {
        for (int i = 0; i < sprites.Length; i++)
        {
            if (sprites[i] != null) Object.Destroy(sprites[i]);
            if (textures[i] != null) Object.Destroy(textures[i]);
            sprites[i] = null;
            textures[i] = null;
        }
        if (heatSprite != null) Object.Destroy(heatSprite);
        if (heatTexture != null) Object.Destroy(heatTexture);
        heatSprite = null;
        heatTexture = null;
    }
}
