/*
 * Scan looks through every loaded material that has a main texture property and asks
 * SeasonVisualSelection whether it should be frosted. For each accepted material it records the
 * material, its original texture, that texture's id and a leaves flag in the saved map, keyed by
 * material instance id. Entries whose materials are no longer found are then dropped. FrostPixels
 * unpacks Color32 pixels into RGBA bytes, runs SeasonGround.Frost over them and repacks the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Effects;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Visuals;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalraRia.Solstice.Runtime;

public static partial class SeasonWinterLook
{
    private static void Scan()
    {
        Material[]? materials = Resources.FindObjectsOfTypeAll<Material>();
        HashSet<int> found = new();
        if (materials == null)
        {
            // With no materials returned, every saved entry is dropped.
            saved.Clear();
            return;
        }
        bool leaves;
        for (int i = 0; i < materials.Length; i++)
        {
            Material material = materials[i];
            if (material == null || material.shader == null || !material.HasProperty(mainTexId))
                continue;
            Texture texture = material.GetTexture(mainTexId);
            // A texture that is already frost is neither passed on as a source name nor kept as an
            // original, so a frosted copy never replaces the real original.
            bool existingFrost = texture != null && IsFrost(texture);
            string? source = (texture != null && !existingFrost) ? texture.name : null;
            if (!SeasonVisualSelection.FrostTexture(material.shader.name, material.name,
                    source, out leaves))
                continue;
            int id = material.GetInstanceID();
            found.Add(id);
            if (saved.TryGetValue(id, out Kept old) && old.Original != null)
            {
                old.Material = material;
                // When a frost texture is in place, the selection runs without a source name, so a
                // false leaves result then keeps the flag judged from the original.
                if (!existingFrost || leaves)
                    old.Leaves = leaves;
                continue;
            }
            if (texture == null || existingFrost)
                continue;
            saved[id] = new Kept { Material = material, Original = texture, SourceId = texture.GetInstanceID(), Leaves = leaves };
        }
        if (found.Count == saved.Count)
            return;
        // Stale keys are gathered first because a dictionary cannot be changed while it is being
        // enumerated.
        List<int> lost = new();
        foreach (int key in saved.Keys)
            if (!found.Contains(key))
                lost.Add(key);
        for (int i = 0; i < lost.Count; i++)
            saved.Remove(lost[i]);
    }

    private static Color32[] FrostPixels(Color32[] source, float amount, bool leaves)
    {
        // Each pixel takes four bytes in r, g, b, a order, so pixel 2 fills bytes 8 to 11.
        byte[] bytes = new byte[source.Length * 4];
        for (int i = 0; i < source.Length; i++)
        {
            bytes[i * 4] = source[i].r;
            bytes[i * 4 + 1] = source[i].g;
            bytes[i * 4 + 2] = source[i].b;
            bytes[i * 4 + 3] = source[i].a;
        }
        // The frosted values are read back from the same array.
        SeasonGround.Frost(bytes, amount, leaves);
        Color32[] frost = new Color32[source.Length];
        for (int i = 0; i < frost.Length; i++)
            frost[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
        return frost;
    }
}
