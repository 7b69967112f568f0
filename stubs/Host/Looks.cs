// Part of the start program: does the game's part for the materials, map, chunks and clutter commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Solstice.Host;

/// <summary>The world's materials, map images, terrain chunks and clutter, and the commands that show them.</summary>
public sealed partial class GameHost
{
    private readonly List<Material> materials = new();
    private readonly List<Heightmap> chunks = new();

    private static Texture2D Texture(string name, byte r, byte g, byte b)
    {
        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, true) { name = name };
        var pixels = new byte[8 * 8 * 4];
        for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = r; pixels[i + 1] = g; pixels[i + 2] = b; pixels[i + 3] = 255; }
        texture.SetPixelData(pixels, 0);
        return texture;
    }

    private Material Material(string shader, string name, Action<Material> properties)
    {
        // The shader is made directly from its name with new, which Unity's Shader does not allow.
        // In Unity, a shader comes from Shader.Find.
        var material = new Material(new Shader(shader)) { name = name };
        properties(material);
        materials.Add(material);
        return material;
    }

    private static int Id(string property) => Shader.PropertyToID(property);

    private void BuildLooks()
    {
        Material("Custom/Grass", "grass_meadows", m => { m.SetColor(Id("_Color"), new Color(0.4f, 0.7f, 0.3f)); m.SetTexture(Id("_MainTex"), Texture("grass_meadows_d", 70, 150, 50)); });
        Material("Custom/Grass", "grasscross_forest", m => { m.SetColor(Id("_Color"), new Color(0.4f, 0.6f, 0.3f)); m.SetTexture(Id("_MainTex"), Texture("forest_groundcover_d", 60, 140, 40)); });
        Material("Custom/Vegetation", "beech_leaf", m => { m.SetColor(Id("_Color"), new Color(0.5f, 0.8f, 0.4f)); m.SetFloat(Id("_SnowLevel"), 0.1f); m.SetTexture(Id("_MainTex"), Texture("beech_leaf_d", 80, 170, 60)); });
        Material("Custom/Vegetation", "beech_bark", m => { m.SetColor(Id("_Color"), new Color(0.5f, 0.4f, 0.3f)); m.SetTexture(Id("_MainTex"), Texture("beech_bark_d", 90, 70, 50)); });
        Material("Custom/Heightmap", "terrain", m => m.SetColor(Id("_Color"), new Color(0.6f, 0.6f, 0.5f)));
        Material("Custom/Piece", "woodwall", m => m.SetFloat(Id("_SnowLevel"), 0f));
        Material("Custom/Water", "water", m =>
        {
            m.SetColor(Id("_ColorBottomShallow"), new Color(0.2f, 0.5f, 0.5f, 0.6f));
            m.SetColor(Id("_ColorTop"), new Color(0.1f, 0.3f, 0.4f));
            m.SetColor(Id("_FoamColor"), new Color(0.9f, 0.9f, 0.9f));
            m.SetFloat(Id("_RippleDistance"), 10f);
        });
        Material("Custom/Creature", "grass_troll", m => m.SetColor(Id("_Color"), new Color(0.3f, 0.5f, 0.6f)));

        foreach (var (name, x, biomes) in new[]
        {
            ("chunk_meadows", 20f, new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains, Heightmap.Biome.Swamp }),
            ("chunk_mountain", 400f, new[] { Heightmap.Biome.Mountain, Heightmap.Biome.Mountain }),
        })
        {
            GameObject node = Keep(new GameObject(name));
            node.transform.position = new Vector3(x, 30f, 0f);
            Heightmap chunk = node.AddComponent<Heightmap>();
            chunk.m_cornerBiomes.AddRange(biomes);
            chunk.RebuildRenderMesh();
            chunks.Add(chunk);
        }

        ClutterSystem clutter = ClutterSystem.instance = Make<ClutterSystem>("_ClutterSystem");
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass meadows", m_prefab = Keep(new GameObject("instanced_meadows_grass")), m_biome = Heightmap.Biome.Meadows, m_amount = 20, m_scaleMin = 1f, m_scaleMax = 1.2f });
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "Flowers_meadow", m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, m_amount = 8 });
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass mountain", m_biome = Heightmap.Biome.Mountain, m_amount = 10 });
        Minimap.instance.m_mapImageSmall.color = Color.white;
        Minimap.instance.m_mapImageLarge.color = Color.white;
    }

    private void AddLookCommands()
    {
        commands["materials"] = _ => string.Join("\n", materials.Select(Show));
        commands["map"] = _ => "small map " + Minimap.instance.m_mapImageSmall.color + ", large map " + Minimap.instance.m_mapImageLarge.color;
        commands["chunks"] = _ => string.Join("\n", chunks.Select(c => c.name + ": " + string.Join(", ", c.m_cornerBiomes.Zip(c.m_renderColors, (b, col) => b + " " + col))));
        commands["clutter"] = _ => string.Join("\n", ClutterSystem.instance.m_clutter.Select(c => c.m_name + ": " + (c.m_enabled ? "on" : "off") + ", amount " + c.m_amount
            + ", scale " + Number(c.m_scaleMin) + ".." + Number(c.m_scaleMax))) + "\nclutter cleared " + ClutterSystem.instance.m_clears + " times";
    }

    private static string Show(Material m)
    {
        var parts = new List<string>();
        foreach (string property in new[] { "_Color", "_ColorBottomShallow", "_ColorTop", "_FoamColor" })
            if (m.HasProperty(Id(property))) parts.Add(property + " " + m.GetColor(Id(property)));
        foreach (string property in new[] { "_SnowLevel", "_RippleDistance" })
            if (m.HasProperty(Id(property))) parts.Add(property + " " + Number(m.GetFloat(Id(property))));
        if (m.GetTexture(Id("_MainTex")) is Texture2D texture) parts.Add("_MainTex " + texture.name + " " + texture.width + "x" + texture.height + " pixel " + texture.GetPixel32(0, 0));
        return m.name + " (" + m.shader.name + "): " + string.Join(", ", parts);
    }
}
